using System.Collections.Generic;
using Newtonsoft.Json;

namespace ExternalServices.Model.CmsData
{
    /// <summary>
    /// CmsData class to send to CMS Service.
    /// </summary>
    public abstract class CmsData
    {
        /// <summary>
        /// Context Info
        /// </summary>
        [JsonProperty("contextInfo")]
        public ContextInfo ContextInfo { get; set; }
    }

    /// <summary>
    /// ContextInfo class to send to CMS Service.
    /// </summary>
    public class ContextInfo
    {
        /// <summary>
        /// Module Name
        /// </summary>
        [JsonProperty("moduleName")]
        public string ModuleName { get; set; }

        /// <summary>
        /// Operation
        /// </summary>
        [JsonProperty("operation")]
        public string Operation { get; set; }

        /// <summary>
        /// SSO Ticket
        /// </summary>
        [JsonProperty("ssoTicket")]
        public string SsoTicket { get; set; }

        /// <summary>
        /// Request Id
        /// </summary>
        [JsonProperty("requestID")]
        public string RequestId { get; set; }

        /// <summary>
        /// Session Id
        /// </summary>
        [JsonProperty("sessionID")]
        public string SessionId { get; set; }

        /// <summary>
        /// UserRoleDN
        /// </summary>
        [JsonProperty("userRoleDN")]
        public string UserRoleDN { get; set; }

        /// <summary>
        /// Device Id
        /// </summary>
        [JsonProperty("deviceID")]
        public string DeviceId { get; set; }

        /// <summary>
        /// PositionId
        /// </summary>
        [JsonProperty("positionID")]
        public string PositionId { get; set; }

        /// <summary>
        /// Dictionary containing key value pairs for events
        /// </summary>
        [JsonProperty("eventdata")] 
        public Dictionary<string, string> EventData { get; set; }

        /// <summary>
        /// Transaction Id
        /// </summary>
        [JsonProperty("transactionId")]
        public string TransactionId { get; set; }

        /// <summary>
        /// Request Id
        /// </summary>
        [JsonProperty("reqId")]
        public string ReqId { get; set; }

        /// <summary>
        /// #30100: If the HTTP request is forwarded by any other component towards CMS from REST endpoint, 
        /// need to capture the client IP address from X-Forwarded-For header and use that
        /// to populate the device ID in the Event DB entry.
        /// If the request has already contain  eventdata parameter, the value from that parameter should be used
        /// Key : cmsIsRequestForwarded
        /// </summary>
        [JsonProperty("isForwardedFor")]
        public string IsForwardedFor { get; set; }
    }
}
