namespace ElbeMex.Signing
{
    using System;

    /// <summary>
    /// Data Class for Configuration Settings of Signing
    /// </summary>
    public class SigningConfigData
    {
        /// <summary>
        /// Is OTMW Latest Signing Algorithm Installed
        /// </summary>
        public bool isOTMiddlewareInstalled { get; set; }

        /// <summary>
        /// Is Server Environment Value
        /// </summary>
        public bool isServerEnvironment { get; set; }

        /// <summary>
        /// PKI URL string value.
        /// </summary>
        public string PKIURL { get; set; }
    }
}
