namespace ExternalServices.Model.Types
{
    /// <summary>
    /// Certificate types
    /// </summary>
    public enum CertificateType
    {
        /// <summary>
        /// CCCA certificates
        /// </summary>
        CCCA = 0,
        /// <summary>
        /// AUTHCA certificates
        /// </summary>
        AUTHCA = 1
    }
}
