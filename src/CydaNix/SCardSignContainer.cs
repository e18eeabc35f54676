using System.Security.Cryptography.X509Certificates;

namespace CydaNix
{
    /// <summary>
    /// SCardSignContainer class is used to capture the reader name, the card ATR and the signing certificate of the card used for signing.
    /// </summary>
    public class SCardSignContainer
    {
        /// <summary>
        /// Constructor that captures all of the final results
        /// </summary>
        /// <param name="inReaderName"></param>
        /// <param name="inATR"></param>
        /// <param name="inSigningCertificate"></param>
        public SCardSignContainer(string inReaderName, byte[] inATR, X509Certificate2 inSigningCertificate)
        {
            readerName = inReaderName;
            ATR = inATR;
            // The hex text is built once here. Changes made later to the same array's bytes do not
            // update ATRString, because ATR keeps the caller's array reference.
            ATRString = HSUtils.ConversionUtilities.ByteArrayToHexString(ATR, " ");
            signingCertificate = inSigningCertificate;
        }

        #region properties
        public string readerName { get; }
        public X509Certificate2 signingCertificate { get; }
        public byte[] ATR { get; }
        public string ATRString { get; }
        #endregion
    }
}
