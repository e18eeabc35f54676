/*
 * Chooses the progress message shown at each stage of certificate work: generating and submitting
 * CSRs, retrieving certificates and writing them to the card. Messages depend on the card type, on
 * the applet for Oberthur cards, and on the certificate type for the per-certificate stages. Every
 * method falls back to an empty string when no case matches, so callers get no message rather than
 * an exception.
 */
using ExternalServices.Model.Constants;
using ExternalServices.Model.Types;

namespace ElbeMex.CMS.Utility
{
    public static class UserMessageGenerator
    {
        /// <summary>
        /// Gemalto cards get one message regardless of applet, while Oberthur cards get one message
        /// per applet, Agile or Compatibility. Any other card type, or any other Oberthur applet,
        /// yields an empty string.
        /// </summary>
        public static string GenerateCsrMessage(CardType cardType, AppletType appletType)
        {
            // INF1004, INF1019 and INF1020
            if (cardType == CardType.Gemalto)
            {
                return ConstantStrings.INF1004_MESSAGE;
            }

            if (cardType == CardType.Oberthur)
            {
                if (appletType == AppletType.Agile )
                {
                    return ConstantStrings.INF1019_MESSAGE;
                }

                if (appletType == AppletType.Compatibility )
                {
                    return ConstantStrings.INF1020_MESSAGE;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Depends only on the certificate type: CCCA gives INF10042, AUTHCA gives INF10041, and
        /// any other type gives an empty string.
        /// </summary>
        public static string GenerateCsrSuccessMessage(CertificateType certificateType)
        {
            if (certificateType == CertificateType.CCCA)
            {
                return ConstantStrings.INF10042_MESSAGE;
            }

            if (certificateType == CertificateType.AUTHCA)
            {
                return ConstantStrings.INF10041_MESSAGE;
            }

            return string.Empty;
        }

        /// <summary>
        /// Uses the same certificate-type mapping as GenerateCsrSuccessMessage but returns the
        /// submission messages: CCCA gives INF10052 and AUTHCA gives INF10051.
        /// </summary>
        public static string SubmitCsrSuccessMessage(CertificateType certificateType)
        {
            if (certificateType == CertificateType.CCCA)
            {
                return ConstantStrings.INF10052_MESSAGE;
            }

            if (certificateType == CertificateType.AUTHCA)
            {
                return ConstantStrings.INF10051_MESSAGE;
            }

            return string.Empty;
        }

        /// <summary>
        /// Follows the same card-type and applet rules as GenerateCsrMessage, returning the
        /// retrieval messages INF1006, INF1021 or INF1022.
        /// </summary>
        public static string RetrieveCertsMessage(CardType cardType, AppletType appletType)
        {
            // INF1006, INF1021 and INF1022
            if (cardType == CardType.Gemalto)
            {
                return ConstantStrings.INF1006_MESSAGE;
            }

            if (cardType == CardType.Oberthur)
            {
                if (appletType == AppletType.Agile)
                {
                    return ConstantStrings.INF1021_MESSAGE;
                }

                if (appletType == AppletType.Compatibility)
                {
                    return ConstantStrings.INF1022_MESSAGE;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Follows the same card-type and applet rules as GenerateCsrMessage, returning the writing
        /// messages INF1007, INF1023 or INF1024.
        /// </summary>
        public static string WritingCertsMessage(CardType cardType, AppletType appletType)
        {
            // INF1007, INF1023 and INF1024
            if (cardType == CardType.Gemalto)
            {
                return ConstantStrings.INF1007_MESSAGE;
            }

            if (cardType == CardType.Oberthur)
            {
                if (appletType == AppletType.Agile)
                {
                    return ConstantStrings.INF1023_MESSAGE;
                }

                if (appletType == AppletType.Compatibility)
                {
                    return ConstantStrings.INF1024_MESSAGE;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Gemalto cards choose by certificate type alone, ignoring the applet. Oberthur cards
        /// choose by applet first and then by certificate type; for example, Oberthur with
        /// Compatibility and AUTHCA gives INF1027. Any unmatched combination returns an empty
        /// string.
        /// </summary>
        public static string WritingCertMessage(
            CardType cardType, AppletType appletType, CertificateType certificateType)
        {
            if (cardType == CardType.Gemalto)
            {
                if (certificateType == CertificateType.CCCA)
                {
                    return ConstantStrings.INF10072_MESSAGE;
                }

                if (certificateType == CertificateType.AUTHCA)
                {
                    return ConstantStrings.INF10071_MESSAGE;
                }

                return string.Empty;
            }

            if (cardType == CardType.Oberthur)
            {
                if (appletType == AppletType.Agile)
                {
                    if (certificateType == CertificateType.CCCA)
                    {
                        return ConstantStrings.INF1026_MESSAGE;
                    }

                    if (certificateType == CertificateType.AUTHCA)
                    {
                        return ConstantStrings.INF1025_MESSAGE;
                    }

                    return string.Empty;
                }

                if (appletType == AppletType.Compatibility)
                {
                    if (certificateType == CertificateType.CCCA)
                    {
                        return ConstantStrings.INF1028_MESSAGE;
                    }

                    if (certificateType == CertificateType.AUTHCA)
                    {
                        return ConstantStrings.INF1027_MESSAGE;
                    }

                    return string.Empty;
                }
            }

            return string.Empty;
        }
    }
}
