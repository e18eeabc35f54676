using System;
using System.Security.Cryptography;
using System.Text;

namespace CrossCutter
{
    /// <summary>
    /// Public key goes in [0] and private key in [1]. Decrypt takes the [1] string, because
    /// ToXmlString(true) is the only form that carries the private parameters.
    /// </summary>
    public interface ICryptUtility
    {
        /// <summary>A fresh 2048-bit RSA pair: [0] the public key, [1] the private key (RSA XML).</summary>
        string[] GenerateKeyInfo();

        /// <summary>Decrypts a base64 PKCS#1 v1.5 cipher made with the public key of the pair; null for null.</summary>
        string Decrypt(string cipherText, string privateKey);
    }

    public class CryptUtility : ICryptUtility
    {
        public string[] GenerateKeyInfo()
        {
            using (var rsa = new RSACryptoServiceProvider(2048))
            {
                return new[] { rsa.ToXmlString(false), rsa.ToXmlString(true) };
            }
        }

        public string Decrypt(string cipherText, string privateKey)
        {
            if (cipherText == null)
            {
                return null;
            }

            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(privateKey);
                // false selects PKCS#1 v1.5 padding, not OAEP. With a 2048-bit key the cipher is
                // 256 bytes and the plaintext at most 245 (256 − 11). The decrypted bytes are read
                // as UTF-8.
                return Encoding.UTF8.GetString(rsa.Decrypt(Convert.FromBase64String(cipherText), false));
            }
        }
    }
}
