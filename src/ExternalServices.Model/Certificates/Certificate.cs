using ExternalServices.Model.Types;

namespace ExternalServices.Model.Certificates
{
    /// <summary>
    /// Class to hold certificate info.
    /// </summary>
    public class Certificate
    {
        /// <summary>
        /// Name
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Fingerprint
        /// </summary>
        public string Content { get; set; }

        /// <summary>
        /// Key container name
        /// </summary>
        public string KeyContainerName { get; set; }

        /// <summary>
        /// User Pin
        /// </summary>
        public string UserPin { get; set; }

        /// <summary>
        /// Ca name
        /// </summary>
        public string CaName { get; set; }

        /// <summary>
        /// Applet type
        /// </summary>
        public string AppletType { get; set; }

        /// <summary>
        /// Certificate type
        /// </summary>
        public CertificateType CertificateType { get; set; }
    }
}
