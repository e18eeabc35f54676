using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using NLog;
using VALDEREN.Common;
using VALDEREN.PR.Core;
using VALDEREN.PR.Core.Model;

namespace VALDEREN.PR.Api.Helpers
{
    /// <summary>
    /// The trusted domains: read from the encrypted domain-list file, or, while that holds none, the default list
    /// of the mode (live or developer), which is then written to the file. Kept in the cache under
    /// Resource.CachedDomainURLs until the CORS refresh clears it.
    /// </summary>
    public static class CORSHelper
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private static readonly object DomainListLock = new object();

        /// <summary>
        /// The lock covers cache hits, file reads and the writing of the default list, so
        /// concurrent cache misses read the file and fill the cache only once.
        /// </summary>
        public static List<IMApplication> DomainURLs
        {
            get
            {
                lock (DomainListLock)
                {
                    if (CacheManager.IsKeyExist(Resource.CachedDomainURLs))
                    {
                        return CacheManager.Get<List<IMApplication>>(Resource.CachedDomainURLs);
                    }

                    var domainListOperations = new DomainListOperations();
                    string domainList = domainListOperations.Read();
                    // Whitespace-only content counts as empty. The default is written back, so
                    // later reads take it from the file.
                    if (string.IsNullOrWhiteSpace(domainList))
                    {
                        Logger.Info("The domain list file holds no list: using the default list.");
                        domainList = Mode.DeveloperMode ? DefaultUrlLists.DevUrlList : DefaultUrlLists.LiveUrlList;
                        domainListOperations.Write(domainList);
                    }

                    // Web defaults match property names ignoring case. Invalid JSON throws
                    // JsonException, nothing is cached, and the next read tries again.
                    var applications = JsonSerializer.Deserialize<List<IMApplication>>(domainList, new JsonSerializerOptions(JsonSerializerDefaults.Web));
                    CacheManager.Add(Resource.CachedDomainURLs, applications);
                    return applications;
                }
            }
        }

        /// <summary>The active origins of every trusted application, comma-separated.</summary>
        public static string DomainURLList
        {
            get
            {
                var urls = DomainURLs?.Where(a => a.Domains != null)
                    .SelectMany(a => a.Domains)
                    .Where(d => d.IsActive && !string.IsNullOrWhiteSpace(d.URL))
                    .Select(d => d.URL.Trim())
                    .Distinct(StringComparer.OrdinalIgnoreCase);
                return urls == null ? null : string.Join(",", urls);
            }
        }
    }
}
