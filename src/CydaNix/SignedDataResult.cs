using System;

namespace CydaNix
{
    /// <summary>
    /// Helper class that provides the final results of the signed data. It contains the raw signature byte array, and a handy base64 encoded string version. Also has the digest information in this class
    /// </summary>
    public class SignedDataResult
    {
        #region property accessors

        public SigUIErrors ErrorCode { get; }
        public string ErrorMessage { get; }
        public SigningContentContainer SigningRequest { get; }
        public byte[] Digest { get; }
        public byte[] DigitalSignature { get;}
        public string Base64GeneratedSignature
        {
            get
            {
                // Encoded again on every read. This throws if DigitalSignature is null. A 256-byte
                // signature gives ceil(256/3)*4 = 344 characters.
                return Convert.ToBase64String(DigitalSignature);
            }
        }
        #endregion
        #region constructors and destructors

        /// <summary>
        /// No argument is checked. An error result may carry null digest or signature, and then
        /// Base64GeneratedSignature cannot be read.
        /// </summary>
        public SignedDataResult(SigUIErrors errorCode, string errorMessage, SigningContentContainer signingRequest, byte[] digest, byte[] signature)
        {
            ErrorCode = errorCode;
            ErrorMessage = errorMessage;
            Digest = digest;
            DigitalSignature = signature;
            SigningRequest = signingRequest;
        }
        #endregion
    }
}
