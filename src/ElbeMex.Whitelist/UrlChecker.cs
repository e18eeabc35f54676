/*
 * Tests an origin against a pattern in which each '*' stands for any run of characters within the
 * host and port part.
 */
using System;
using System.Text.RegularExpressions;

namespace ElbeMex.Whitelist
{
    public class UrlChecker : IUrlChecker
    {
        public bool IsWildcardMatch(Uri actualOrigin, string wildcardUri)
        {
            wildcardUri = wildcardUri.ToLowerInvariant();
            if (!wildcardUri.StartsWith(actualOrigin.Scheme))
            {
                return false;
            }

            var expression = Regex.Escape(wildcardUri
                .Replace($"{actualOrigin.Scheme}://", ""));
            var regex = "^" + expression.Replace(@"\*", @"[^/\\?#@]*") + "$";

            return Regex.IsMatch(
                actualOrigin.OriginalString.ToLowerInvariant().Replace($"{actualOrigin.Scheme}://", ""),
                regex
            );
        }
    }
}
