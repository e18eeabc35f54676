/*
 * Decides whether a signing request's origin is allowed. It logs the origin and accepts every
 * origin when the whitelist allows all. Otherwise it tries each whitelisted pattern with the URL
 * checker's wildcard match.
 */
using ElbeMex.Whitelist;
using NLog;
using System;

namespace ElbeMex.Signing
{
    public class SigningHubCorsPolicyProvider
    {
        private readonly ICorsWhitelist _corsWhitelist;
        private readonly IUrlChecker _urlChecker;
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Builds the default whitelist and checker; the other constructor takes supplied ones
        /// instead.
        /// </summary>
        public SigningHubCorsPolicyProvider()
        {
            _corsWhitelist = new CorsWhitelist();

            _urlChecker = new UrlChecker();
        }

        public SigningHubCorsPolicyProvider(ICorsWhitelist whitelist, IUrlChecker urlChecker)
        {
            _corsWhitelist = whitelist;
            _urlChecker = urlChecker;

        }

        public bool IsAllowedOrigin(Uri origin)
        {
            Logger.Info("Signing request now coming in from : " + origin.OriginalString);
            // With no whitelist the null-conditional yields null, and Convert.ToBoolean turns null
            // into false, so that case does not allow all origins.
            if (Convert.ToBoolean(_corsWhitelist?.IsAllowAllOrigin))
                return true;

            foreach (var allowedOrigin in _corsWhitelist.SigningWhitelist)
            {
                if (_urlChecker.IsWildcardMatch(origin, allowedOrigin))
                {
                    return true;
                }
            }

            // Reached only when no pattern matched, including when the list is empty.
            return false;
        }
    }
}
