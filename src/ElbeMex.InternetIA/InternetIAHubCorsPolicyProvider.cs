/*
 * Decides whether a request origin may use the Internet IA hub: either the whitelist allows every
 * origin, or the origin must wildcard-match one entry of its Internet IA list.
 */
using System;
using System.Linq;
using ElbeMex.Whitelist;
using NLog;

namespace ElbeMex.InternetIA
{
    public class InternetIAHubCorsPolicyProvider
    {
        private readonly ICorsWhitelist _corsWhitelist;
        private readonly IUrlChecker _urlChecker;

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The hub uses this constructor, building a fresh provider, and so a fresh whitelist and
        /// checker, on each access check.
        /// </summary>
        public InternetIAHubCorsPolicyProvider()
        {
            _corsWhitelist = new CorsWhitelist();
            _urlChecker = new UrlChecker();
        }

        public InternetIAHubCorsPolicyProvider(ICorsWhitelist whitelist, IUrlChecker urlChecker)
        {
            _corsWhitelist = whitelist;
            _urlChecker = urlChecker;
        }

        public bool IsAllowedOrigin(Uri origin)
        {
            // A null flag from the line below counts as false, because Convert.ToBoolean turns
            // null into false.
            Logger.Info("Internet IA request now coming in from : " + origin.OriginalString);

            // Run through the Cors Whitelist        
            if (Convert.ToBoolean(_corsWhitelist?.IsAllowAllOrigin))
            {
                // All origins allowed.
                return true;
            }

            // Returns on the first matching entry; with an empty list only the allow-all flag can
            // admit an origin.
            foreach (var whitelistedUrl in _corsWhitelist.InternetIAWhitelist)
            {
                if (_urlChecker.IsWildcardMatch(origin, whitelistedUrl))
                {
                    // We have a match.
                    return true;
                }
            }

            return false;
        }
    }
}
