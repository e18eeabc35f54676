using Newtonsoft.Json;

namespace ElbeMex.TicketAPI.Responses
{
    /// <summary>
    /// JSON shape of one failed signing entry: its id and payload, plus a numeric error code and an
    /// error message.
    /// </summary>
    public class FailedSigningResult
    {
        [JsonProperty("id")]
        public string ID { get; set; }

        [JsonProperty("payload")]
        public string Payload { get; set; }

        [JsonProperty("error_code")]
        public int ErrorCode { get; set; }

        [JsonProperty("error")]
        public string ErrorMessage { get; set; }
    }
}
