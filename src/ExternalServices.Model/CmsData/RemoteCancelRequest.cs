using Newtonsoft.Json;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography;

namespace ExternalServices.Model.CmsData
{
    /// <summary>
    /// Sent to CMS under the JsonProperty names below, along with contextInfo from CmsData.
    /// RevokeId and PkiIntegrity are not nullable, so they are always sent, as 0 and false when
    /// unset.
    /// </summary>
    public class RemoteCancelRequest : CmsData
    {
        /// <summary>
        /// Uuid of the card holder.
        /// </summary>
        [JsonProperty("uuId")]
        public string Uuid { get; set; }

        /// <summary>
        /// Serial number of the device associated with the card.
        /// </summary>
        [JsonProperty("deviceSerialNo")] public string DeviceSerialNo { get; set; }

        /// <summary>
        /// Revoke id.
        /// </summary>
        [JsonProperty("revokeId")] public int RevokeId { get; set; }

        /// <summary>
        /// Revoke comment. 
        /// </summary>
        [JsonProperty("revokeComment")]
        public string RevokeComment { get; set; }

        /// <summary>
        /// PKI integrity of the device.
        /// </summary>
        [JsonProperty("pkiIntegrity")]
        public bool PkiIntegrity { get; set; }
    }
}
