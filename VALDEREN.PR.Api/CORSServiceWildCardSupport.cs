/*
 * Replaces the stock CORS origin check with one that accepts policy origins containing "*"
 * wildcards, while leaving preflight and simple-request evaluation to the base CorsService.
 * EvaluatePolicy rejects a policy that allows any origin and also supports credentials, marks
 * whether the request is a preflight, sets IsOriginAllowed from the wildcard match, then hands the
 * result to the base evaluation methods. A resource switch can skip matching and allow every
 * origin.
 */
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using System;
using System.Text.RegularExpressions;

namespace VALDEREN.PR.Api
{
    public class CORSServiceWildCardSupport : CorsService, ICorsService
    {
        private readonly CorsOptions _options;
        private readonly ILogger _logger;

        public CORSServiceWildCardSupport(IOptions<CorsOptions> options, ILoggerFactory loggerFactory) : base(options, loggerFactory)
        {
            _options = options.Value;
            _logger = loggerFactory.CreateLogger<CorsService>();
        }

        /// <summary>
        /// Listing ICorsService again in the class's base list re-implements the interface, so
        /// calls made through ICorsService map to this public method and not to the base one.
        /// </summary>
        public virtual CorsResult EvaluatePolicy(HttpContext context, CorsPolicy policy)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }
            if (policy == null)
            {
                throw new ArgumentNullException(nameof(policy));
            }

            if (policy.AllowAnyOrigin && policy.SupportsCredentials)
            {
                throw new ArgumentException(Resource.InsecureConfiguration, nameof(policy));
            }
            

            var headers = context.Request.Headers;
            StringValues origin = headers[CorsConstants.Origin];


            // A preflight is an OPTIONS request, compared case-insensitively, that also carries
            // Access-Control-Request-Method; an OPTIONS request without that header is evaluated
            // as an ordinary request.
            var isPreflightRequest = string.Equals(
                context.Request.Method,
                CorsConstants.PreflightHttpMethod,
                StringComparison.OrdinalIgnoreCase)
                && headers.ContainsKey(CorsConstants.AccessControlRequestMethod);

            var result = new CorsResult
            {
                IsPreflightRequest = isPreflightRequest,
                IsOriginAllowed = IsWildCardSubdomainMatch(origin, policy)
            };

            if (isPreflightRequest)
            {
                EvaluatePreflightRequest(context, policy, result);
            }
            else
            {
                EvaluateRequest(context, policy, result);
            }

            return result;
        }

        private bool IsWildCardSubdomainMatch(string origin, CorsPolicy policy)
        {
            // When the resource text parses as true, every request passes, even one with no Origin
            // header; text other than true or false makes Convert.ToBoolean throw FormatException.
            if (Convert.ToBoolean(Resource.AllowAllOrigin)) return true;

            // Only an absolute URI is matched; anything else is refused before the policy origins
            // are read.
            if (!Uri.TryCreate(origin, UriKind.Absolute, out Uri requestOrigin)) return false;
            foreach (var policyOrigin in policy.Origins)
            {
                if (IsWildcardMatch(requestOrigin, policyOrigin))
                {
                    return true;
                }
            }
            return false;
        }

        private bool IsWildcardMatch(Uri actualOrigin, string wildcardUri)
        {
            wildcardUri = wildcardUri.ToLowerInvariant();
            if (!wildcardUri.StartsWith(actualOrigin.Scheme))
                return false;

            var wildcardOriginString = wildcardUri.Replace(actualOrigin.Scheme + "://", "");
            // Only dots are escaped; other regex characters in a policy origin keep their regex
            // meaning.
            var pattern = wildcardOriginString.Replace(".", "\\.");
            var wildcardPattern = "^" + pattern.Replace("*", ".*") + "$";
            var actualOriginString = actualOrigin.OriginalString.ToLowerInvariant().Replace(actualOrigin.Scheme + "://", "");

            return Regex.IsMatch(actualOriginString, wildcardPattern);
        }
    }
}
