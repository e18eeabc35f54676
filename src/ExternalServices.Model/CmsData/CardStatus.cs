using System;
using Newtonsoft.Json;

namespace ExternalServices.Model.CmsData
{
    /// <summary>
    /// CardStatus model to send to CMS Service.
    /// </summary>
    public class CardStatus : CmsData
    {
        /// <summary>
        /// String containing data added to certificate
        /// </summary>
        [JsonProperty("cardLayout")]
        public string CardLayout { get; set; }

        /// <summary>
        /// Expiry date of certificate.
        /// </summary>
        [JsonProperty("certificateExpiryDate")]
        public DateTime? CertificateExpiryDate { get; set; }

        /// <summary>
        /// Certificate expiry string data
        /// </summary>
        [JsonProperty("certificateExpiryStr")]
        public string CertificateExpiryStr { get; set; }

        /// <summary>
        /// Status of the printer used for printing of the card
        /// </summary>
        [JsonProperty("printStatus")]
        public int? PrintStatus { get; set; }

        /// <summary>
        /// Reason for smart card request cancellation
        /// </summary>
        [JsonProperty("reason")]
        public string Reason { get; set; }

        /// <summary>
        /// Card Serial Number
        /// </summary>
        [JsonProperty("serialNo")]
        public string SerialNo { get; set; }

        /// <summary>
        /// Id of different statuses present in Smart Card life cycle
        /// </summary>
        [JsonProperty("statusId")]
        public int StatusId { get; set; }

        /// <summary>
        /// Transaction state of a transaction
        /// </summary>
        [JsonProperty("transStatusId")]
        public int TransStatusId { get; set; }

        /// <summary>
        /// Uuid of the smart card holder
        /// </summary>
        [JsonProperty("uuId")]
        public string Uuid { get; set; }

    }
}
