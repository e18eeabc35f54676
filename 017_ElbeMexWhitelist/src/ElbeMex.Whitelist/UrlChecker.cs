using System;
using System.Text.RegularExpressions;

namespace ElbeMex.Whitelist
{
    public class UrlChecker : IUrlChecker
    {
        public bool IsWildcardMatch(Uri actualOrigin, string wildcardUri)
        {
            if (!wildcardUri.StartsWith(actualOrigin.Scheme))
            {
                return false;
            }

            var expression = Regex.Escape(wildcardUri
                .Replace($"{actualOrigin.Scheme}://", ""));
            var regex = "^" + expression.Replace(@"\*", @"[^/\\?#@]*") + "$";

            return Regex.IsMatch(
                actualOrigin.OriginalString.Replace($"{actualOrigin.Scheme}://", ""),
                regex
            );
        }
    }
}
