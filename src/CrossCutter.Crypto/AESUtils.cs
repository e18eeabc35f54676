/*
 * Encrypts a byte array with AES in CBC mode under the key given at construction and returns it
 * base64-encoded with the random IV in front, reporting the outcome as a CommonReturnCode rather
 * than throwing.
 */
using System;
using System.Security.Cryptography;
using NLog;

namespace CrossCutter.Crypto
{
    /// <summary>
    /// AES-256-CBC with PKCS7 padding under the given key; each message gets a fresh random 16-byte IV.
    /// The encoded form is base64(IV || ciphertext).
    /// </summary>
    public class AESUtils
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly byte[] _key;

        public AESUtils(byte[] key)
        {
            _key = key;
        }

        public CommonReturnCode EncryptAndEncodeData(byte[] data, out string encoded)
        {
            encoded = string.Empty;
            // A null key or null data never reaches Aes; the output stays empty.
            if (data == null || _key == null)
            {
                return CommonReturnCode.InvalidArgument;
            }
            try
            {
                using (var aes = Aes.Create())
                {
                    // The key length sets the AES variant; a length Aes rejects raises a
                    // CryptographicException, which is reported as EncryptionFailed.
                    aes.Key = _key;
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;
                    aes.GenerateIV();
                    using (var encryptor = aes.CreateEncryptor())
                    {
                        byte[] cipher = encryptor.TransformFinalBlock(data, 0, data.Length);
                        // PKCS7 always adds padding, so 20 bytes of data give 32 cipher bytes and
                        // a 48-byte packet (64 base64 characters); empty data still gives one
                        // 16-byte block.
                        byte[] packet = new byte[aes.IV.Length + cipher.Length];
                        Buffer.BlockCopy(aes.IV, 0, packet, 0, aes.IV.Length);
                        Buffer.BlockCopy(cipher, 0, packet, aes.IV.Length, cipher.Length);
                        encoded = Convert.ToBase64String(packet);
                    }
                }
                return CommonReturnCode.Success;
            }
            catch (CryptographicException ex)
            {
                Logger.Error($"EncryptAndEncodeData failed: {ex.Message}");
                return CommonReturnCode.EncryptionFailed;
            }
        }
    }
}
