using ExternalServices.Model.Platform;
using ExternalServices.Model.Requests;

namespace CentralData
{
    /// <summary>The hub's state shared between the hub methods and the services under them.</summary>
    public static class CentralData
    {
        /// <summary>The CMS operation request being served.</summary>
        public static CmsOperationRequest Request { get; set; }

        /// <summary>What was found of the platform's middlewares.</summary>
        public static PlatformData PlatformData { get; set; } = new PlatformData();

        /// <summary>What Diagnostics found of the machine at start; sent with each signed IA challenge.</summary>
        public static Diagnostics.Models.AnalyticsData AnalyticsData { get; set; }
    }
}
