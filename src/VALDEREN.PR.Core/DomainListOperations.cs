/*
 * Encrypts and decrypts the domain list. Write turns text into UTF-8, encrypts it with the key and
 * IV held by the AESCryptHandler instance, and passes it to FileOperations for the domain-list
 * stream kept by PortRedirectionFileStream; Read reverses those steps on the same stream.
 * DecryptByteFromServer instead decrypts bytes passed in, using a key and IV built from resource
 * strings, and on a cryptographic failure retries through TryDecryptingWithDiffPaddingMode. Write
 * and DecryptByteFromServer rethrow after logging, while Read logs and returns an empty string.
 */
using NLog;
using System;
using System.Text;
using VALDEREN.Common.EncryptionDecryption;
using VALDEREN.PR.Exceptions;
using VALDEREN.Common;
using System.Text.Json;
using System.IO;
using System.Security.Cryptography;
using System.Linq;

namespace VALDEREN.PR.Core
{
    public class DomainListOperations
    {
        #region Private Members
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        #endregion
        #region Public Methods
        /// <summary>
        /// To Write the File
        /// </summary>
        /// <exception cref="CryptographicException"></exception>
        public void Write(string data)
        {
            try
            {
                var domainListContent = Encoding.UTF8.GetBytes(data);
                var aesCryptInstance = AESCryptHandler.GetInstance;
                // Read must use the same handler key and IV, or the stored list cannot be
                // decrypted.
                var encryptedContent = aesCryptInstance.Encrypt(domainListContent, aesCryptInstance.IVKey, aesCryptInstance.EncryptionKey);

                FileOperations.GetInstance.Write(encryptedContent, PortRedirectionFileStream.DomainListFileStream);
            }
            catch(CryptographicException ex)
            {
                // Only cryptographic failures are logged here, as PR10015; every exception, logged
                // or not, still reaches the caller.
                Logger.Error("Code=PR10015 Message=" + string.Format(ExceptionMessages.PR10015, ex.Message));
                throw;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// To Read the File
        /// </summary>
        public string Read()
        {
            string data = string.Empty;
            try
            {
                var fileOperations = FileOperations.GetInstance;
                var aesCryptInstance = AESCryptHandler.GetInstance;
                var encryptedDomainListContent = fileOperations.Read(PortRedirectionFileStream.DomainListFileStream);

                // A null read leaves data empty, so a missing list and a failed decrypt both give
                // the caller an empty string.
                if (encryptedDomainListContent != null)
                {
                    var readDomainListData = aesCryptInstance.Decrypt(encryptedDomainListContent, aesCryptInstance.IVKey, aesCryptInstance.EncryptionKey);
                    data = Encoding.UTF8.GetString(readDomainListData);
                }
            }
            catch (Exception ex)
            {
                // The exception is not rethrown, so the caller cannot tell a failure from an empty
                // list.
                Logger.Error("Code=PR10016 Message=" + string.Format(ExceptionMessages.PR10016, ex.Message));
            }
            return data;
        }

        public string DecryptByteFromServer(byte[] data)
        {
            try
            {
                AESCryptHandler aesCryptInstance = AESCryptHandler.GetInstance;
                // Unlike Read and Write, the key and IV come from resource strings rather than
                // from the handler's own properties.
                byte[] decryptedData = aesCryptInstance.Decrypt(data, GetIVKey(), GetEncryptionKey());
                return Encoding.UTF8.GetString(decryptedData);
            }
            catch (CryptographicException ex)
            {
                var decryptUsingDifferentPaddingMode = TryDecryptingWithDiffPaddingMode(data);
                // An empty result means either no padding mode worked or one worked but the plain
                // text was empty; in both cases the original exception is rethrown.
                if (string.IsNullOrEmpty(decryptUsingDifferentPaddingMode))
                {
                    Logger.Error("Code=PR10016 Message=" + string.Format(ExceptionMessages.PR10016, ex.Message));
                    throw;
                }
                return decryptUsingDifferentPaddingMode;
            }
            catch
            {
                throw;
            }
        }
        #endregion

        #region Helper Methods
        public string TryDecryptingWithDiffPaddingMode(byte[] data)
        {
            AESCryptHandler aesCryptInstance = AESCryptHandler.GetInstance;
            string decryptedData = string.Empty;
            // the modes that check their padding first: None and Zeros take any block-aligned data
            var paddingModes = Enum.GetValues(typeof(PaddingMode)).Cast<PaddingMode>().OrderBy(pm => pm == PaddingMode.None ? 2 : pm == PaddingMode.Zeros ? 1 : 0);
            // With the standard PaddingMode values this tries PKCS7, ANSIX923 and ISO10126, then
            // Zeros, then None; the first mode that decrypts without throwing ends the loop.
            foreach(var pm in paddingModes)
            {
                try
                {
                    var decryptedBytes = aesCryptInstance.Decrypt(data, GetIVKey(), GetEncryptionKey(), true, pm);
                    decryptedData = Encoding.UTF8.GetString(decryptedBytes);
                    break;
                }
                catch
                {

                }
            }
            // Stays empty when every mode throws.
            return decryptedData;
        }

        private static byte[] GetEncryptionKey()
        {
            // The key is the UTF-8 bytes of a resource string, so its byte count, not its
            // character count, sets the key length.
            return Encoding.UTF8.GetBytes(Core.Resource.WhiteListDomainListEncryptionKey);
        }

        private static byte[] GetIVKey()
        {
            return Encoding.UTF8.GetBytes(Core.Resource.WhiteListDomainListIV);
        }
        #endregion


    }
}
