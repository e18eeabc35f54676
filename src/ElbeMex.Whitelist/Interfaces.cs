/*
 * Contracts for matching an origin against a wildcard pattern and for exposing the four
 * per-application origin lists plus the allow-all flag.
 */
using System;
using System.Collections.Generic;

namespace ElbeMex.Whitelist
{
    public interface IUrlChecker
    {
        bool IsWildcardMatch(Uri actualOrigin, string wildcardUri);
    }

    public interface ICorsWhitelist
    {
        List<string> Whitelist { get; }
        List<string> CmsWhitelist { get; }
        List<string> SigningWhitelist { get; }
        List<string> InternetIAWhitelist { get; }
        bool IsAllowAllOrigin { get; }
    }
}
