// Strongly-typed access to Resource.resx (embedded as VALDEREN.PR.Core.Resource.resources).
namespace VALDEREN.PR.Core
{
    public class Resource
    {
        private static global::System.Resources.ResourceManager resourceMan;

        internal Resource()
        {
        }

        public static global::System.Resources.ResourceManager ResourceManager =>
            resourceMan ??= new global::System.Resources.ResourceManager("VALDEREN.PR.Core.Resource", typeof(Resource).Assembly);

        public static global::System.Globalization.CultureInfo Culture { get; set; }

        public static string CredentialsManagerProcessName => ResourceManager.GetString("CredentialsManagerProcessName", Culture);

        public static string DomainListFileName => ResourceManager.GetString("DomainListFileName", Culture);

        public static string WhiteListDomainListEncryptionKey => ResourceManager.GetString("WhiteListDomainListEncryptionKey", Culture);

        public static string WhiteListDomainListIV => ResourceManager.GetString("WhiteListDomainListIV", Culture);
    }
}
