using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace CydaNix
{
    /// <summary>
    /// Data container that holds each SignedResult results object and does nothing else than holds one or more of these objects. Also contains the verified signing certificate and has the raw
    /// byte array of this object as well as a Base64 encoded string version
    /// </summary>
    public class SignedDataContainer
    {
        #region public methods

        /// <summary>
        /// Set the signing certificate and the list of signed data results into this object. Also create a byte array and base64 encoded string version
        /// of the certificate
        /// </summary>
        /// <param name="signedItems"></param>
        /// <param name="inSigningCertificate"></param>
        /// <exception cref="SignatureConfirmationUIException"></exception>
        public SignedDataContainer(List<SignedDataResult> signedItems, X509Certificate2 inSigningCertificate)
        {
            // Both arguments are required, and either missing one throws INVALID_ARG.
            if (signedItems == null)
            {
                throw new SignatureConfirmationUIException("The source items to sign list is invalid", SigUIErrors.INVALID_ARG);
            }

            if (inSigningCertificate == null)
            {
                throw new SignatureConfirmationUIException("The X.509 Signing Certificate object is invalid", SigUIErrors.INVALID_ARG);
            }

            // The list is stored, not copied, so later changes to it show through
            // SignedDataResults.
            SignedDataResults = signedItems;
            SigningCertificate = inSigningCertificate;
            // Taken from the first item only. An empty list gives NOT_SET, and other items'
            // algorithms are not looked at.
            SignatureAlgorithm = signedItems.FirstOrDefault()?.SigningRequest?.Algorithm ?? SignatureAlgorithms.NOT_SET;
            // RawData is the certificate's DER encoding, so this is the certificate without PEM
            // headers.
            Base64SigningCertificate = Convert.ToBase64String(inSigningCertificate.RawData);

        }

        #endregion

        #region properties

        public List<SignedDataResult> SignedDataResults { get; }
        public SignatureAlgorithms SignatureAlgorithm { get; }
        public X509Certificate2 SigningCertificate { get; }
        public string Base64SigningCertificate { get; }

        #endregion
    }
}
