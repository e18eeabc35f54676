// Strongly-typed access to Resource.resx (embedded as VALDEREN.PR.Api.Resource.resources).
namespace VALDEREN.PR.Api
{
    public class Resource
    {
        private static global::System.Resources.ResourceManager resourceMan;

        internal Resource()
        {
        }

        public static global::System.Resources.ResourceManager ResourceManager =>
            resourceMan ??= new global::System.Resources.ResourceManager("VALDEREN.PR.Api.Resource", typeof(Resource).Assembly);

        public static global::System.Globalization.CultureInfo Culture { get; set; }

        public static string AllowAllOrigin => ResourceManager.GetString("AllowAllOrigin", Culture);

        public static string ArgsForConsole => ResourceManager.GetString("ArgsForConsole", Culture);

        public static string BaseURL => ResourceManager.GetString("BaseURL", Culture);

        public static string CachedDomainURLs => ResourceManager.GetString("CachedDomainURLs", Culture);

        public static string CorsPolicyName => ResourceManager.GetString("CorsPolicyName", Culture);

        public static string FetchWhiteListInterval => ResourceManager.GetString("FetchWhiteListInterval", Culture);

        public static string InsecureConfiguration => ResourceManager.GetString("InsecureConfiguration", Culture);

        public static string ServicePortNumberRange => ResourceManager.GetString("ServicePortNumberRange", Culture);

        public static string UserConfiguredPortRangeKey => ResourceManager.GetString("UserConfiguredPortRangeKey", Culture);
    }
}
