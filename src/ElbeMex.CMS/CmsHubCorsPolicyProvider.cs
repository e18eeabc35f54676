/*
 * Decides whether a cross-origin request to the CMS hub may go on: the origin is logged, then
 * accepted at once if the whitelist allows every origin, and otherwise only when the URL checker
 * wildcard-matches it against a CMS whitelist entry.
 */
using ElbeMex.Whitelist;
using NLog;
using System;
using System.Linq;

namespace ElbeMex.CMS
{
    public class CmsHubCorsPolicyProvider
    {
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();
        private readonly ICorsWhitelist _corsWhitelist;
        private readonly IUrlChecker _urlChecker;

        /// <summary>
        /// Builds the concrete whitelist and checker itself.
        /// </summary>
        public CmsHubCorsPolicyProvider()
        {
            _corsWhitelist = new CorsWhitelist();
            _urlChecker = new UrlChecker();
        }

        /// <summary>
        /// This constructor allows to be tested
        /// </summary>
        public CmsHubCorsPolicyProvider(ICorsWhitelist whitelist, IUrlChecker urlChecker)
        {
            _corsWhitelist = whitelist;
            _urlChecker = urlChecker;
        }

        public bool IsAllowedOrigin(Uri origin)
        {
            Logger.Info($"CMS Request now coming in from : {origin.OriginalString}");
            // A null whitelist makes the flag null, which Convert.ToBoolean turns into false.
            if (Convert.ToBoolean(_corsWhitelist?.IsAllowAllOrigin))
            {
                return true;
            }

            // The first matching entry returns true, and an empty list ends in false.
            foreach (var allowedUrl in _corsWhitelist.CmsWhitelist)
            {
                if (_urlChecker.IsWildcardMatch(origin, allowedUrl))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
