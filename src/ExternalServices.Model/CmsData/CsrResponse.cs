using Newtonsoft.Json;

namespace ExternalServices.Model.CmsData
{
    /// <summary>
    /// CSR operation response.
    /// </summary>  
    public class CsrResponse:CmsData
    {
        /// <summary>
        /// CSR sequence number.
        /// </summary>
        [JsonProperty("csrSequenceNo")]
        public double? CsrSequenceNo { get; set; }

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
        /// CSR status.
        /// </summary>
        [JsonProperty("status")]
        public string Status { get; set; }
    }
}
