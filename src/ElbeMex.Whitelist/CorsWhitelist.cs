/*
 * Fetches the trusted-domain list from a remote proxy client. It keeps the raw result and an
 * allow-all-origins flag in static fields shared by all instances. From that list it builds four
 * URL lists, one per application key, and stores them in CacheManager. Each whitelist property
 * reads its list from the cache. When an entry has expired, the property refetches under a lock
 * and rebuilds all four lists. The constructor only triggers a fetch while no list has ever been
 * loaded.
 */
using ElbeMex.PR.Client;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElbeMex.Whitelist
{
    public class CorsWhitelist : ICorsWhitelist
    {
        private static readonly object _domainListLock = new object();
        private static bool _isAllowAllOrigin = false;
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private static TrustedDomain _inMemoryDomainList;
        public CorsWhitelist()
        {
            if (_inMemoryDomainList == null)
            {
                UpdateActiveDomainLists();
            }
        }

        public List<string> Whitelist
        {
            get
            {
                return GetActiveDomainListFromCache(Resource.DomainKeyforTicketApi);
            }
        }

        public List<string> CmsWhitelist
        {
            get
            {
                return GetActiveDomainListFromCache(Resource.DomainKeyforCMS);
            }
        }

        public List<string> SigningWhitelist
        {
            get
            {
                return GetActiveDomainListFromCache(Resource.DomainKeyforSigning);
            }
        }

        public List<string> InternetIAWhitelist
        {
            get
            {
                return GetActiveDomainListFromCache(Resource.DomainKeyforInternetIA);
            }
        }

        public bool IsAllowAllOrigin
        {
            get
            {
                return _isAllowAllOrigin;
            }
        }

        /// <summary>
        /// The lock-free read serves the common case. A miss takes the lock, and the key is
        /// re-checked so that concurrent callers trigger only one refetch. If the fetch yields no
        /// applications, nothing is cached and null is returned.
        /// </summary>
        private List<string> GetActiveDomainListFromCache(string key)
        {
            var cachedList = CacheManager.Get<List<string>>(key);
            if (cachedList != null)
            {
                return cachedList;
            }
            else
            {
                lock (_domainListLock)
                {
                    // double-checking lock on the same property, not one of the common cases 
                    // of multiple accessors
                    if (!CacheManager.IsKeyExist(key))
                    {
                        UpdateActiveDomainLists();
                    }
                    return CacheManager.Get<List<string>>(key);
                }
            }
        }

        /// <summary>
        /// Each step catches its own exception, so a failed fetch still rebuilds the cache from the
        /// last successful list. When no list was ever obtained, the flag becomes false and no
        /// lists are written.
        /// </summary>
        private void UpdateActiveDomainLists()
        {
            try
            {
                _inMemoryDomainList = ProxyClient.GetActiveDomainList();
            }
            catch (Exception e)
            {
                Logger.Error($"Getting Trusted Domain List from GARRADEX Port Service failed.  Error description is: {e?.Message}.");
            }

            try
            {
                // Convert.ToBoolean turns a null (no list loaded) into false.
                _isAllowAllOrigin = Convert.ToBoolean(_inMemoryDomainList?.IsAllowOrigin);

                UpdateAllDomainListsInCache(_inMemoryDomainList?.IMApplications);
            }
            catch (Exception ex)
            {
                Logger.Error($"Failed to update the lists in the cache.  Error description is: {ex?.Message}.");
            }
        }

        /// <summary>
        /// All four keys are rewritten together, so they share one expiry window.
        /// </summary>
        private void UpdateAllDomainListsInCache(List<IMApplication> applications)
        {
            if (applications != null)
            {
                UpdateDomainListInCache(Resource.DomainKeyforCMS, applications);
                UpdateDomainListInCache(Resource.DomainKeyforTicketApi, applications);
                UpdateDomainListInCache(Resource.DomainKeyforSigning, applications);
                UpdateDomainListInCache(Resource.DomainKeyforInternetIA, applications);
            }
        }

        /// <summary>
        /// Removal precedes Add because CacheManager.Add will not replace an existing entry.
        /// </summary>
        private void UpdateDomainListInCache(string key, List<IMApplication> applications)
        {
            if (CacheManager.IsKeyExist(key))
            {
                CacheManager.Remove(key);
            }

            var domainList = FilterDomainList(applications, key);

            // An empty list is cached rather than nothing, so an application without active
            // domains does not cause a refetch on every read until the entry expires.
            if (domainList == null)
            {
                domainList = new List<string>();
            }

            CacheManager.Add(key, domainList);
        }

        /// <summary>
        /// Takes the first application whose ID equals the key ignoring case, then keeps the URLs
        /// of domains flagged active. A null domain is dropped by the IsActive filter.
        /// </summary>
        private static List<string> FilterDomainList(List<IMApplication> applications, string key)
        {
            if (applications == null)
            {
                return null;
            }

            var matchingApplications = applications.Where(application => application?.ID.ToLower() == key.ToLower());
            if (matchingApplications == null)
            {
                return null;
            }

            var application = matchingApplications.FirstOrDefault();
            if (application == null)
            {
                return null;
            }

            var domainList = application.Domains;
            if (domainList == null)
            {
                return null;
            }

            var activeDomains = domainList.Where(domain => domain?.IsActive == true);
            if (activeDomains == null)
            {
                return null;
            }

            var activeDomainsUrl = activeDomains.Select(domain => domain?.URL);
            if (activeDomainsUrl == null)
            {
                return null;
            }

            return activeDomainsUrl.ToList<string>();
        }
    }
}
