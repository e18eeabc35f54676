using Newtonsoft.Json;

namespace ExternalServices.Model.CmsData
{
    /// <summary>
    /// Filled from CMS JSON by JsonProperty name. ErrorId is a plain int, so it stays 0 when
    /// errorId is absent.
    /// </summary>
    public class RemoteCancelResponse : CmsData
    {
        /// <summary>
        /// Response string.
        /// </summary>
        [JsonProperty("responseString")]
        public string ResponseString { get; set; }

        /// <summary>
        /// Error id.
        /// </summary>
        [JsonProperty("errorId")]
        public int ErrorId { get; set; }

        /// <summary>
        /// Error message.
        /// </summary>
        [JsonProperty("errorMessage")]
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Error type.
        /// </summary>
        [JsonProperty("errorType")]
        public string ErrorType { get; set; }
    }
}
