using Newtonsoft.Json;

namespace ExternalServices.Model.CmsData
{
    /// <summary>
    /// Client info class.
    /// </summary>
    public class ClientInfo:CmsData
    {
        /// <summary>
        /// Service exception response id.
        /// </summary>
        [JsonProperty("serverMessageID")]
        public int ServerMessageID { get; set; }

        /// <summary>
        /// Service exception response message.
        /// </summary>
        [JsonProperty("serverMessage")]
        public string ServerMessage { get; set; }
    }
}
