namespace ElbeMex.Whitelist
{
    using System.Globalization;
    using System.Resources;

    /// <summary>Strongly-typed access to Resource.resx.</summary>
    internal class Resource
    {
        private static ResourceManager resourceMan;

        internal static ResourceManager ResourceManager
            => resourceMan ?? (resourceMan = new ResourceManager("ElbeMex.Whitelist.Resource", typeof(Resource).Assembly));

        internal static CultureInfo Culture { get; set; }

        internal static string DomainKeyforCMS => ResourceManager.GetString("DomainKeyforCMS", Culture);
        internal static string DomainKeyforTicketApi => ResourceManager.GetString("DomainKeyforTicketApi", Culture);
        internal static string DomainKeyforSigning => ResourceManager.GetString("DomainKeyforSigning", Culture);
        internal static string DomainKeyforInternetIA => ResourceManager.GetString("DomainKeyforInternetIA", Culture);
        internal static string FetchWhiteListIntervalInMinutes => ResourceManager.GetString("FetchWhiteListIntervalInMinutes", Culture);
    }
}
