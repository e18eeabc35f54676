using Newtonsoft.Json;

namespace ExternalServices.Model.CmsData
{
    /// <summary>
    /// CSR status.
    /// </summary>
    public class CsrStatus:CmsData
    {
        /// <summary>
        /// CSR sequence number.
        /// </summary>
        [JsonProperty("csrSequenceNo")]
        public double? CsrSequenceNo { get; set; }

        /// <summary>
        /// Certificate data.
        /// </summary>
        [JsonProperty("certificate")]
        public byte[] Certificate { get; set; }

        /// <summary>
        /// Status of the request.
        /// </summary>
        [JsonProperty("status")]
        public string Status { get; set; }

        /// <summary>
        /// Name of the authentication CA.
        /// </summary>
        [JsonProperty("caName")]
        public string CaName { get; set; }

        /// <summary>
        /// Service exception response id.
        /// </summary>
        [JsonProperty("errorId")]
        public int ErrorId { get; set; }

        /// <summary>
        /// Service exception response message.
        /// </summary>
        [JsonProperty("errorMessage")]
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Certificate data.
        /// </summary>
        [JsonProperty("certificateStr")]
        public string CertificateString { get; set; }
    }
}
