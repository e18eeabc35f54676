/*
 * Builds timestamped key container names, strips certificate request markers and line breaks from
 * CSR or certificate text, and pulls a numeric value out of a CN string. Each method is a
 * standalone static helper that shares only the constants it reads, so they can be called in any
 * order.
 */
using ExternalServices.Model.Constants;
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace ExternalServices.Utility
{
    public static class CertificateUtility
    {
        private const string CN_PREFIX = "CN=";
        private const string UNDERSCORE = "_";

        /// <summary>
        /// The name is a fixed leading constant, then containerNamePrefix, a separator, uuid,
        /// another separator and the current UTC time in the key container date format, so calls
        /// made at different times give different names.
        /// </summary>
        public static string GenerateKeyContainerName(string uuid, string containerNamePrefix)
        {
            var nonceDate = DateTime.UtcNow.ToString(ConstantStrings.KEY_CONTAINER_DATE_FORMAT);
            return new StringBuilder(ConstantStrings.CN_SPINE)
                .Append(containerNamePrefix)
                .Append(ConstantStrings.CN_SPACE)
                .Append(uuid)
                .Append(ConstantStrings.CN_SPACE)
                .Append(nonceDate)
                .ToString();
        }

        /// <summary>
        /// Cleans up the CSR
        /// </summary>
        public static string GenerateFormattedCsr(string csr)
        {
            // Null or empty input throws an ArgumentException with no message; only the exact
            // Environment.NewLine sequence is removed, and Trim then clears leftover whitespace at
            // the ends.
            if (string.IsNullOrEmpty(csr))
            {
                throw new ArgumentException();
            }

            return csr
                .Replace(ConstantStrings.CERT_REQ_START, string.Empty)
                .Replace(ConstantStrings.CERT_REQ_END, string.Empty)
                .Replace(Environment.NewLine, string.Empty)
                .Trim();
        }

        /// <summary>
        /// Cleans up the certificate
        /// </summary>
        public static string FormatCertificateContentForSmartCard(string certificateContent)
        {
            // Runs the same guard and the same removal steps as GenerateFormattedCsr, including
            // the certificate request start and end markers.
            if (string.IsNullOrEmpty(certificateContent))
            {
                throw new ArgumentException();
            }

            return certificateContent
                .Replace(ConstantStrings.CERT_REQ_START, string.Empty)
                .Replace(ConstantStrings.CERT_REQ_END, string.Empty)
                .Replace(Environment.NewLine, string.Empty)
                .Trim();
        }

        /// <summary>
        /// The pattern finds the first "CN=" followed directly by one or more digits, for example
        /// "CN=12345 Smart" gives uuid "12345"; a null cardCn makes Match throw instead of
        /// returning false.
        /// </summary>
        public static bool TryGetUuidFromCardCn(string cardCn, out string uuid)
        {
            string UUID_REGEX = @"CN=(\d+)";
            Regex rx = new Regex(UUID_REGEX);
            Match m = rx.Match(cardCn);

            if (m.Success)
            {
                uuid = m.Groups[1].Value;
                return true;
            }

            uuid = string.Empty;
            return false;
        }
    }
}
