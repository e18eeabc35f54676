/*
 * JSON model of a signing reply that maps snake_case keys to properties. It holds lists of
 * successful and failed signatures, the signing certificate, and status details.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ElbeMex.TicketAPI.Responses
{
    public class RequestToSignResponse
    {
        /// <summary>
        /// Text fields start as empty strings and the status code starts at zero, but both
        /// signature lists stay null. Newtonsoft leaves a property alone when its key is absent, so
        /// readers must null-check the lists.
        /// </summary>
        public RequestToSignResponse ()
        {
            Signatures = null;
            FailedSignatures = null;
            SigningCertificate = string.Empty;
            StatusCode = 0;
            StatusString = string.Empty;
            Message = string.Empty;
            Timestamp = string.Empty;
        }

        [JsonProperty("certificate")]
        public string SigningCertificate { get; set; }

        [JsonProperty("signatures")]
        public List<SuccessfulSigningResult> Signatures { get; set; }

        [JsonProperty("failed_signatures")]
        public List<FailedSigningResult> FailedSignatures { get; set; }

        [JsonProperty("status_code")]
        public int StatusCode { get; set; }

        [JsonProperty("status_string")]
        public string StatusString { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("timestamp")]
        public string Timestamp { get; set; }
    }
}
