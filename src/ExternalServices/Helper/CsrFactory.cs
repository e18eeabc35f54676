/*
 * Generates a key pair and certificate signing request on a smart card for one of two certificate
 * types. The constructor fills a map from CertificateType to KeyDetails. CreateCsr uses that entry
 * to build the key container name and the subject CN, then calls the card adapter. It formats the
 * returned CSR and wraps it with the CA name and container name for the caller.
 */
using ExternalServices.Adapters;
using ExternalServices.Model.Certificates;
using ExternalServices.Model.Constants;
using ExternalServices.Model.Responses;
using ExternalServices.Model.Types;
using ExternalServices.Utility;
using NLog;
using System.Collections.Generic;

namespace ExternalServices.Helper
{
    public class CsrFactory : ICsrFactory
    {
        protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly Dictionary<CertificateType, KeyDetails> _certificateKeyDetailsMap;
        private readonly ISmartCardAdapter _smartCardAdapter;

        public CsrFactory(ISmartCardAdapter adapter)
        {
            _certificateKeyDetailsMap = new Dictionary<CertificateType, KeyDetails>();
            _smartCardAdapter = adapter;
            AddKeyDetails(CertificateType.CCCA, new CcCaCardCnFormatter(), ConstantStrings.CCCA_LOWER, ConstantStrings.CCCA_LOWER, ConstantStrings.CCCA);
            AddKeyDetails(CertificateType.AUTHCA, new AuthCaCardCnFormatter(), ConstantStrings.AUTH_LOWER, ConstantStrings.AUTHCA_LOWER, ConstantStrings.AUTHCA);
        }

        public DataResponse<CsrWrapper> CreateCsr(CertificateType certificateType, AppletType appletType, string subjectUuid, string firstName, string lastName, string userPin, uint keySize, bool renewal)
        {
            // The map holds only CCCA and AUTHCA, so any other type throws KeyNotFoundException
            // from the dictionary indexer before the card is touched.
            KeyDetails keyDetails = _certificateKeyDetailsMap[certificateType];

            string keyContainerName = CertificateUtility.GenerateKeyContainerName(subjectUuid, keyDetails.ContainerNamePrefix);

            // Each type has its own CN layout. For subject "u1", first name "Ann" and last name
            // "Lee", CCCA gives CN=u1_Ann_Lee and AUTHCA gives CN=u1, each followed by the same
            // fixed OU and O parts.
            string cardCn = keyDetails.CardCnFormatter.Format(subjectUuid, firstName, lastName);

            Logger.Debug($"About to call CreateKeyPairAndCsr.  keyContainerName: {keyContainerName}, certificateType: {keyDetails.CertificateType}, cardCn: {cardCn}");

            // KeyDetails.CertificateType is the string constant, not the enum. The same
            // keyContainerName is also returned in the wrapper.
            var csrResponse = _smartCardAdapter.CreateKeyPairAndCsr(keyContainerName, userPin, keyDetails.CertificateType, keySize, cardCn, renewal);

            // A null or failed adapter response yields a failed result with no Data, and the CSR
            // is not formatted.
            if (!(csrResponse?.IsSuccess ?? false))
            {
                Logger.Info("CreateCsr: CreateKeyPairAndCsr method failed.");
                return new DataResponse<CsrWrapper>
                {
                    IsSuccess = false
                };
            }

            Logger.Debug("Call to CreateKeyPairAndCsr successful.  About to format the CSR");
            Logger.Debug($"CSR to format is: {csrResponse.Data}");

            var formattedCsr = CertificateUtility.GenerateFormattedCsr(csrResponse.Data);

            Logger.Debug($"Formatted CSR is: {formattedCsr}");

            var csrWrapper = new CsrWrapper
            {
                AppletType = appletType.ToString(),
                CaName = keyDetails.CaName,
                Csr = formattedCsr,
                KeyContainerName = keyContainerName,
                SubjectUuid = subjectUuid
            };

            return new DataResponse<CsrWrapper>
            {
                IsSuccess = true,
                Data = csrWrapper
            };
        }

        /// <summary>
        /// Dictionary.Add throws on a repeated key, so each CertificateType can be registered only
        /// once.
        /// </summary>
        private void AddKeyDetails(CertificateType type, ICardCnFormatter cardCnFormatter, string containerNamePrefix, string caName, string certificateType)
        {
            _certificateKeyDetailsMap.Add(type, new KeyDetails
            {
                CardCnFormatter = cardCnFormatter,
                ContainerNamePrefix = containerNamePrefix,
                CaName = caName,
                CertificateType = certificateType
            });
        }
    }

    /// <summary>
    /// Ignores both names and puts only the subject Uuid into the CN.
    /// </summary>
    public class AuthCaCardCnFormatter : ICardCnFormatter
    {
        private const string FORMAT = "CN={0},OU=People,O=garradex";

        public string Format(string subjectUuid, string firstName, string lastName)
        {
            return string.Format(FORMAT, subjectUuid);
        }
    }

    /// <summary>
    /// Joins Uuid, first name and last name with underscores in the CN. string.Format turns null
    /// names into empty strings.
    /// </summary>
    public class CcCaCardCnFormatter : ICardCnFormatter
    {
        private const string FORMAT = "CN={0}_{1}_{2},OU=People,O=garradex";

        public string Format(string subjectUuid, string firstName, string lastName)
        {
            return string.Format(FORMAT, subjectUuid, firstName, lastName);
        }
    }

    /// <summary>
    /// Per-type settings read by CreateCsr. CardCnFormatter builds the CN, ContainerNamePrefix
    /// feeds the key container name, CaName goes into the wrapper and CertificateType is the string
    /// sent to the adapter.
    /// </summary>
    public class KeyDetails
    {
        public ICardCnFormatter CardCnFormatter { get; set; }

        public string ContainerNamePrefix { get; set; }

        public string CaName { get; set; }

        public string CertificateType { get; set; }
    }
}
