using HSCryptoAPI;
using System;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;

namespace CydaNix
{
    /// <summary>
    /// Simple data contaner class used to set the reader name and nonce expansion setting
    /// </summary>
    public class SigningSessionDetails
    {
        #region public properties

        public string readerName { get; set; }
        public string readerContainer { get; set; }
        public X509Certificate2 Certificate { get; set; }
        public bool requiresPivPinCache { get; set; }
        /// <summary>
        /// Both IntPtr values default to IntPtr.Zero. This class never releases them, so whoever
        /// assigns them keeps ownership.
        /// </summary>
        public IntPtr PivPinCacheSession { get; set; }
        public CRYPT_PARAM PinType { get; set; }
        public IntPtr hCryptProv { get; set; }

        #endregion
    }
}
