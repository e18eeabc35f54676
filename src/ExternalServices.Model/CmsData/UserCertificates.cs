using Newtonsoft.Json;
using System.Collections.Generic;
using System;

namespace ExternalServices.Model.CmsData
{
    /// <summary>
    /// Class to model user certificate info.
    /// </summary>
    public class UserCertificates : CmsData
    {
        /// <summary>
        /// List of user certificates.
        /// </summary>
        [JsonProperty("certificateList")]
        public List<CertificateInfo> CertificateList { get; set; }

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
    }

    /// <summary>
    /// Class to model certificate info.
    /// </summary>
    public class CertificateInfo : CmsData
    {
        /// <summary>
        /// Certificate serial number.
        /// </summary>
        [JsonProperty("certSerialNo")]
        public string CertificateSerialNumber { get; set; }

        /// <summary>
        /// Name of the authentication CA.
        /// </summary>
        [JsonProperty("caName")]
        public string CaName { get; set; }

        /// <summary>
        /// Serial number of the device associated with the card.
        /// </summary>
        [JsonProperty("deviceSerialNo")] public string DeviceSerialNo { get; set; }

        /// <summary>
        /// Certificate collected status, 1: collected, 2: not collected.
        /// </summary>
        [JsonProperty("collectedStatus")] public int CollectedStatus { get; set; }

        /// <summary>
        /// CMS internal service exception response id
        /// </summary>
        [JsonProperty("errorId")]
        public int ErrorId { get; set; }

        /// <summary>
        /// CMS internal service exception response message
        /// </summary>
        [JsonProperty("errorMessage")]
        public string ErrorMessage { get; set; }

        /// <summary>
        /// UUID of the certificate subject
        /// </summary>
        [JsonProperty("uuid")]
        public string Uuid { get; set; }

        /// <summary>
        /// Name of the key container.
        /// </summary>
        [JsonProperty("containerName")]
        public string KeyContainerName { get; set; }

        /// <summary>
        /// Key container status, 4: GENERATED.
        /// </summary>
        [JsonProperty("keyContainerStatus")]
        public int KeyContainerStatus { get; set; }

        /// <summary>
        /// Applet type.
        /// </summary>
        [JsonProperty("appletType")]
        public string AppletType { get; set; }

        /// <summary>
        /// Key container date.
        /// </summary>
        [JsonProperty("keyContainerDate")]
        public DateTime? KeyContainerDate { get; set; }
    }
}
