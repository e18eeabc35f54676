/*
 * Declares the byte-array encrypt and decrypt contract, with an optional padding override, that
 * AESCryptHandler implements.
 */
using System.Security.Cryptography;

namespace VALDEREN.Common.EncryptionDecryption;

internal interface ICryptHandler
{
	byte[] Encrypt(byte[] plainText, byte[] IV, byte[] key, bool isPaddingModeEnabled = false, PaddingMode paddingMode = PaddingMode.None);

	byte[] Decrypt(byte[] cipherText, byte[] IV, byte[] key, bool isPaddingModeEnabled = false, PaddingMode paddingMode = PaddingMode.None);
}
