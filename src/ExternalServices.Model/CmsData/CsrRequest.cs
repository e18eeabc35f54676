using Newtonsoft.Json;

namespace ExternalServices.Model.CmsData
{
    /// <summary>
    /// CSR request.
    /// </summary>
    public class CsrRequest : CmsData
    {
        /// <summary>
        /// Applet type.
        /// </summary>
        [JsonProperty("appletType")]
        public string AppletType { get; set; }

        /// <summary>
        /// Name of authentication CA.
        /// </summary>
        [JsonProperty("caName")]
        public string CaName { get; set; }

        /// <summary>
        /// Card profile profile id.
        /// </summary>
        [JsonProperty("cardProfileId")]
        public int CardProfileId { get; set; }

        /// <summary>
        /// CSR data.
        /// </summary>
        [JsonProperty("csr")]
        public byte[] Csr { get; set; }

        /// <summary>
        /// Device serial number.
        /// </summary>
        [JsonProperty("deviceSerialNo")]
        public string DeviceSerialNo { get; set; }

        /// <summary>
        /// Device type.
        /// </summary>
        [JsonProperty("deviceType")]
        public string DeviceType { get; set; }

        /// <summary>
        /// Name of the key container.
        /// </summary>
        [JsonProperty("keyContainerName")]
        public string KeyContainerName { get; set; }

        /// <summary>
        /// UUID of the smart card certificate holder.
        /// </summary>
        [JsonProperty("uuId")]
        public string Uuid { get; set; }

        /// <summary>
        /// Root CA certificate serial number
        /// </summary>
        [JsonProperty("rootCaCertId")]
        public string RootCaCertId { get; set; }
    }
}
