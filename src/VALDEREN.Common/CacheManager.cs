/*
 * Wraps one process-wide MemoryCache, created on first use under a lock, in static helpers. Add
 * stores an entry only when the key is absent, with either a 30-minute sliding expiry or an
 * absolute expiry in minutes. Update removes any existing entry first, so the new value and a
 * fresh expiry always take effect.
 */
using System;
using System.Runtime.Caching;

namespace VALDEREN.Common;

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
					instance = new MemoryCache("PRSCache");
				}
				return instance;
			}
		}
	}

	public static bool Add(string key, object value)
	{
		CacheItem cacheItem = new CacheItem(key, value);
		CacheItemPolicy cacheItemPolicy = new CacheItemPolicy();
		// Each read or write within 30 minutes pushes the expiry back.
		cacheItemPolicy.SlidingExpiration = TimeSpan.FromMinutes(30.0);
		return cache.Add(cacheItem, cacheItemPolicy);
	}

	public static bool Add(string key, object value, int cacheExpiration)
	{
		CacheItem cacheItem = new CacheItem(key, value);
		CacheItemPolicy cacheItemPolicy = new CacheItemPolicy();
		cacheItemPolicy.AbsoluteExpiration = DateTimeOffset.UtcNow.AddMinutes(cacheExpiration);
		return cache.Add(cacheItem, cacheItemPolicy);
	}

	public static bool IsKeyExist(string key)
	{
		return cache.Contains(key);
	}

	public static T Get<T>(string key)
	{
		// A missing or expired key yields null, and that cast fails when T is a value type.
		return (T)cache.Get(key);
	}

	public static void Remove(string key)
	{
		if (cache.Contains(key))
		{
			cache.Remove(key);
		}
	}

	public static bool Update(string key, object value)
	{
		if (cache.Contains(key))
		{
			cache.Remove(key);
		}
		return Add(key, value);
	}

	public static bool Update(string key, object value, int cacheExpiration)
	{
		if (cache.Contains(key))
		{
			cache.Remove(key);
		}
		return Add(key, value, cacheExpiration);
	}
}
