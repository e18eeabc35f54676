namespace ExternalServices.Model.Certificates
{
    /// <summary>
    /// CSR wrapper
    /// </summary>
    public class CsrWrapper
    {
        /// <summary>
        /// Applet type using which card onboarding was done
        /// </summary>
        public string AppletType { get; set; }

        /// <summary>
        /// Key container name
        /// </summary>
        public string KeyContainerName { get; set; }

        /// <summary>
        /// CSR
        /// </summary>
        public string Csr { get; set; }

        /// <summary>
        /// CA name
        /// </summary>
        public string CaName { get; set; }

        /// <summary>
        /// CSR sequence number
        /// </summary>
        public double CsrSequenceNumber { get; set; }

        /// <summary>
        /// Subject UUID
        /// </summary>
        public string SubjectUuid { get; set; }
    }
}
