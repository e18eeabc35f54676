/*
 * Binds the abstract smart-card signing contract to the OnCPP native entry points of its base
 * class. SignHash is the public entry: it passes no sign options to the PKCS#1 v1.5 override,
 * which forwards to the native call. InitSigningSession and UninitSigningSession open and close a
 * PIN-cache session, and the session handle travels between them inside SigningSessionDetails.
 */
namespace CydaNix
{
    using System;
    using System.Security.Cryptography.X509Certificates;
    using HSCryptoAPI;

    /// <summary>
    /// The concrete smart card crypto contract: signs hashes through the vendor PIV extension library the base class maps.
    /// </summary>
    public class SCardCryptoAPI : CPPSCardCryptoAPIContract
    {
        /// <summary>Signs a hash with the key in the reader's key container; 0 on success.</summary>
        public int SignHash(string readerName, string keyContainerName, string pinNumber, byte[] hashData, string hashAlgorithm, out byte[] signature)
        {
            // The result is the native status code, so 0 means success and card errors come back
            // as their codes.
            return SignHashGeneratingPKCS1v1_5Signature(readerName, keyContainerName, pinNumber, SCardSignOptions.NONE, hashData, hashAlgorithm, out signature);
        }

        protected override int SignHashGeneratingPKCS1v1_5Signature(string readerName, string keyContainerName, string pinNumber, SCardSignOptions options, byte[] hashData, string hashAlgorithm, out byte[] signature)
        {
            // The native call takes the algorithm name before the hash bytes, the reverse of this
            // method's order.
            return OnCPPSignHashGeneratingPKCS1v1_5ByteArrayEx(readerName, keyContainerName, pinNumber, options, hashAlgorithm, hashData, out signature);
        }

        protected override void FreeDigitalSignatureResult(ref IntPtr signature)
        {
            OnCPPFreeDigitalSignatureResult(ref signature);
        }

        protected override int SmartCardRequiresPIVPinCaching(string readerName)
        {
            return OnCPPSmartCardRequiresPIVPinCaching(readerName);
        }

        public override int InitSigningSession(string readerName, string pinNumber, X509Certificate2 signingCert, out SigningSessionDetails outSigningSessionDetails)
        {
            IntPtr session = IntPtr.Zero;
            // The session handle comes back through the ref argument only when the call returns 0.
            int result = OnCPPInitSigningSession(readerName, pinNumber, IntPtr.Zero, SCardSignOptions.NONE, ref session);
            // On failure the details are null and the nonzero code is returned to the caller.
            outSigningSessionDetails = result != 0 ? null : new SigningSessionDetails
            {
                readerName = readerName,
                Certificate = signingCert,
                requiresPivPinCache = true,
                PivPinCacheSession = session,
                PinType = CRYPT_PARAM.PP_SIGNATURE_PIN
            };
            return result;
        }

        public override int UninitSigningSession(ref SigningSessionDetails signingSessionDetails)
        {
            // A property cannot be passed by ref, so the handle is copied out, passed to the
            // native call, and the value it leaves is stored back.
            IntPtr session = signingSessionDetails.PivPinCacheSession;
            int result = OnCPPUninitSigningSession(ref session);
            signingSessionDetails.PivPinCacheSession = session;
            return result;
        }
    }
}
