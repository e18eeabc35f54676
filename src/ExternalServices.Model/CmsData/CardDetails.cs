using System;
using Newtonsoft.Json;

namespace ExternalServices.Model.CmsData
{
    /// <summary>
    /// CardDetails model to send to CMS Service.
    /// </summary>
    public class CardDetails : CmsData
    {
        /// <summary>
        /// Atr Response
        /// </summary>
        [JsonProperty("atrResponse")]
        public string AtrResponse { get; set; }

        /// <summary>
        /// Date of cancellation
        /// </summary>
        [JsonProperty("cancellationDate")]
        public DateTime? CancellationDate { get; set; }

        /// <summary>
        /// String containing data added to certificate
        /// </summary>
        [JsonProperty("cardContext")]
        public string CardContext { get; set; }

        /// <summary>
        /// Xml string containing congregated card layout
        /// </summary>
        [JsonProperty("cardLayout")]
        public string CardLayout { get; set; }

        /// <summary>
        /// Profile id assigned to device at the time of issue
        /// </summary>
        [JsonProperty("cardProfileId")]
        public int? CardProfileId { get; set; }

        /// <summary>
        /// Expiry date of certificate.
        /// </summary>
        [JsonProperty("certificateExpiryDate")]
        public DateTime? CertificateExpiryDate { get; set; }

        /// <summary>
        /// User Name
        /// </summary>
        [JsonProperty("createdBy")]
        public string CreatedBy { get; set; }

        /// <summary>
        /// Date of smart card request submission
        /// </summary>
        [JsonProperty("createdDate")]
        public DateTime? CreatedDate { get; set; }

        /// <summary>
        /// Device Details Status response from Fetch Device Details command
        /// Since this is an unsigned literal, hence conversion to double is explicitly used
        /// </summary>
        [JsonProperty("credentialManagerId")]
        public double? CredentialManagerId { get; set; }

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
        /// Service exception response type.
        /// </summary>
        [JsonProperty("errorType")]
        public string ErrorType { get; set; }

        /// <summary>
        /// Initial SoPin.
        /// </summary>
        [JsonProperty("initialSoPin")]
        public string InitialSoPin { get; set; }

        /// <summary>
        /// Factory SoPin.
        /// </summary>
        [JsonProperty("factorySoPin")]
        public string FactorySoPin { get; set; }

        /// <summary>
        /// Issuance Method Id
        /// </summary>
        [JsonProperty("issuanceMethodId")]
        public int? IssuanceMethodId { get; set; }

        /// <summary>
        /// Issuance reason
        /// </summary>
        [JsonProperty("issuanceReason")]
        public string IssuanceReason { get; set; }

        /// <summary>
        /// Type of smart card as mentioned in the request
        /// </summary>
        [JsonProperty("issuanceTypeId")]
        public int? IssuanceTypeId { get; set; }

        /// <summary>
        /// Date when the card has been Issued
        /// </summary>
        [JsonProperty("issueDate")]
        public DateTime? IssueDate { get; set; }

        /// <summary>
        /// User Name
        /// </summary>
        [JsonProperty("modifiedBy")]
        public string ModifiedBy { get; set; }

        /// <summary>
        /// Date of SmartCard state modification
        /// </summary>
        [JsonProperty("modifiedDate")]
        public DateTime? ModifiedDate { get; set; }

        /// <summary>
        /// Old SoPin
        /// </summary>
        [JsonProperty("oldSoPin")]
        public string OldSoPin { get; set; }

        /// <summary>
        /// Id of a set containing Platform keys
        /// </summary>
        [JsonProperty("openPlatFormKeySetId")]
        public int OpenPlatFormKeySetId { get; set; }

        /// <summary>
        /// Date of printing of the card
        /// </summary>
        [JsonProperty("printDate")]
        public DateTime? PrintDate { get; set; }

        /// <summary>
        /// Status of the printer used for printing of the card
        /// </summary>
        [JsonProperty("printStatus")]
        public int? PrintStatus { get; set; }

        /// <summary>
        /// Public key  4 user certificates created during issue of Smart Cards
        /// </summary>
        [JsonProperty("publicKey")]
        public string PublicKey { get; set; }

        /// <summary>
        /// Card Serial Number
        /// </summary>
        [JsonProperty("serialNumber")]
        public string SerialNumber { get; set; }

        /// <summary>
        /// Indicates whether the card is destroyed or not
        /// </summary>
        [JsonProperty("smartCardDestroyed")]
        public bool SmartCardDestroyed { get; set; }

        /// <summary>
        /// Serial number of the device receiving the card
        /// Since this is an unsigned literal, hence conversion to double is explicitly used
        /// </summary>
        [JsonProperty("smartCardDevicesId")]
        public double? SmartCardDevicesId { get; set; }

        /// <summary>
        /// Smart Card Type
        /// </summary>
        [JsonProperty("smartCardType")]
        public string SmartCardType { get; set; }

        /// <summary>
        /// Security Officers Pin
        /// </summary>
        [JsonProperty("soPin")]
        public string SoPin { get; set; }

        /// <summary>
        /// Id of different statuses present in Smart Card life cycle
        /// </summary>
        [JsonProperty("statusId")]
        public int StatusId { get; set; }

        /// <summary>
        /// Id of different statuses present in Smart Card life cycle
        /// </summary>
        [JsonProperty("transStatusId")]
        public int TransStatusId { get; set; }

        /// <summary>
        /// Time at which the transaction initiated for each completed card detail
        /// </summary>
        [JsonProperty("transStatusStartDate")]
        public DateTime? TransStatusStartDate { get; set; }

        /// <summary>
        /// Uuid of the smart card holder
        /// </summary>
        [JsonProperty("uuId")]
        public string Uuid { get; set; }

    }
}
