/*
 * Defines the shapes that platform checks are read into. IaDetailsWrapper maps a JSON object with
 * ia, springCheck and os keys onto IaDetails, IaSpringCheckDetails and IaOsDetails through
 * Newtonsoft JsonProperty names. PlatformData carries two middleware flags, and
 * OTMiddlewareWrapper wraps one OTMiddleware record.
 */
using System;
using Newtonsoft.Json;

namespace ExternalServices.Model.Platform
{
    public class IaOsDetails
    {
        [JsonProperty("hasRebooted")]
        public string HasRebooted { get; set; }
    }

    public class IaSpringCheckDetails
    {
        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("locked")]
        public string Locked { get; set; }

        [JsonProperty("cmsSet")]
        public string CmsSet { get; set; }
    }

    public class IaDetails
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// The version bounds are strings, so they must be compared as versions, because as text
        /// "10.0" sorts before "9.0".
        /// </summary>
        [JsonProperty("minVersion")]
        public string MinVersion { get; set; }

        [JsonProperty("maxVersion")]
        public string MaxVersion { get; set; }
    }

    public class IaDetailsWrapper
    {
        [JsonProperty("ia")]
        public IaDetails IaDetails { get; set; }

        [JsonProperty("springCheck")]
        public IaSpringCheckDetails IaSpringCheckDetails { get; set; }

        [JsonProperty("os")]
        public IaOsDetails IaOsDetails { get; set; }
    }

    public class PlatformData
    {
        public bool IsAnyOTMiddlewareInstalled { get; set; }

        public bool IsLatestOTMiddlewareInstalled { get; set; }
    }

    public class OTMiddlewareWrapper
    {
        /// <summary>
        /// OTMiddleware properties carry no JsonProperty attributes, so Newtonsoft matches them by
        /// property name, without regard to case when deserializing.
        /// </summary>
        public OTMiddleware OTMiddleware { get; set; }
    }

    public class OTMiddleware
    {
        public string Detected { get; set; }
        public string Exception { get; set; }
        public string UUID { get; set; }
        public string Name { get; set; }
        public string Publisher { get; set; }
        public string Platform { get; set; }
        public string DisplayVersion { get; set; }
        public string VersionMajor { get; set; }
        public string VersionMinor { get; set; }
        public string Revision { get; set; }
        public string BuildNo { get; set; }
    }
}
