// Strongly-typed access to Resource.resx (embedded as VALDEREN.Common.Resource.resources).
namespace VALDEREN.Common
{
    public class Resource
    {
        private static global::System.Resources.ResourceManager resourceMan;

        internal Resource()
        {
        }

        public static global::System.Resources.ResourceManager ResourceManager =>
            resourceMan ??= new global::System.Resources.ResourceManager("VALDEREN.Common.Resource", typeof(Resource).Assembly);

        public static global::System.Globalization.CultureInfo Culture { get; set; }

        public static string IVKey => ResourceManager.GetString("IVKey", Culture);

        public static string IsEncryptionEnabled => ResourceManager.GetString("IsEncryptionEnabled", Culture);

        public static string StringLastUnMaskCharCount => ResourceManager.GetString("StringLastUnMaskCharCount", Culture);
    }
}
