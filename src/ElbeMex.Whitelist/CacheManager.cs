/*
 * Keeps one process-wide MemoryCache, created lazily under a lock on first access, and wraps add,
 * lookup and removal around it. Every entry added here expires at an absolute time set by the
 * configured whitelist fetch interval, so reads never extend its lifetime.
 */
using System;
using System.Runtime.Caching;

namespace ElbeMex.Whitelist
{
    public static class CacheManager
    {
        private static readonly object instanceLock = new object();
        private static MemoryCache instance = null;

        public static MemoryCache cache
        {
            get
            {
                lock (instanceLock)
                {
                    if (instance == null)
                    {
                        instance = new MemoryCache("HUBCache");
                    }
                    return instance;
                }
            }
        }

        /// <summary>
        /// The expiry is fixed at insertion: with an interval of 10, the entry disappears 10
        /// minutes after this call. MemoryCache.Add returns false and keeps the old entry if the
        /// key already exists.
        /// </summary>
        public static bool Add(string key, object value)
        {
            var cacheItem = new CacheItem(key, value);
            var policy = new CacheItemPolicy
            {
                AbsoluteExpiration = DateTimeOffset.UtcNow.AddMinutes(Convert.ToInt32(Resource.FetchWhiteListIntervalInMinutes))
            };
            return cache.Add(cacheItem, policy);
        }

        public static bool IsKeyExist(string key)
        {
            return cache.Contains(key);
        }

        /// <summary>
        /// A missing or expired key makes cache.Get return null, which casts to null for reference
        /// types such as List&lt;string&gt;.
        /// </summary>
        public static T Get<T>(string key)
        {
            return (T)cache.Get(key);
        }

        public static void Remove(string key)
        {
            if (cache.Contains(key))
            {
                cache.Remove(key);
            }
        }

        /// <summary>
        /// Removing first is needed because Add does not overwrite an existing key.
        /// </summary>
        public static bool Update(string key, object value)
        {
            if (cache.Contains(key))
            {
                cache.Remove(key);
            }
            return Add(key, value);
        }
    }
}
