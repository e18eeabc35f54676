namespace ExternalServices.Model.Certificates
{
    /// <summary>
    /// Authentication certificate data.
    /// </summary>
    public class AuthCertData
    {
        /// <summary>
        /// Distinguished name.
        /// </summary>
        public string Dn { get; set; }

        /// <summary>
        /// Auth certificate content.
        /// </summary>
        public byte[] CertificateBytes { get; set; }

        /// <summary>
        /// UUID of the certificate subject.
        /// </summary>
        public string Uuid { get; set; }
    }
}
