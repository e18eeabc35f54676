namespace CrossCutter
{
    /// <summary>
    /// The shipped settings read through <see cref="ConfigReader"/>; each is the appSettings key of the same name.
    /// </summary>
    public enum ConfigurationKeys
    {
        /// <summary>Seconds allowed to connect to the Identity Agent's pipe.</summary>
        CmsTimeAllowedForIAConnectAttempt,
        /// <summary>Seconds allowed for the Identity Agent to sign a challenge.</summary>
        CmsTimeAllowedForSigning,
        /// <summary>true on a server environment (the signing dialog's ATR deny lists).</summary>
        IsServerEnvironment,
        /// <summary>Base URL of the PKI's key set (the signing dialog's JWT check).</summary>
        PKIURL
    }
}
