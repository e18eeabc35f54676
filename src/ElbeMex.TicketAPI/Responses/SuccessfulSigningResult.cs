/*
 * JSON model of one successful signing entry: the item's id and its signature.
 */
using Newtonsoft.Json;

namespace ElbeMex.TicketAPI.Responses
{
    public class SuccessfulSigningResult
    {
        [JsonProperty("id")]
        public string ID { get; set; }

        [JsonProperty("signature")]
        public string DigitalSignature { get; set; }
    }
}
