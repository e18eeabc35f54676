/*
 * Provides one shared AES helper whose key comes from the machine name and whose IV comes from a
 * resource string. Encrypt and Decrypt build a fresh Aes object per call from the key and IV
 * passed in, and run the whole buffer as one final block. When the IsEncryptionEnabled resource is
 * false, they return their input unchanged. The EncryptionKey and IVKey properties expose the
 * stored bytes for callers to pass back in.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using VALDEREN.Common;

namespace VALDEREN.Common.EncryptionDecryption;

public sealed class AESCryptHandler : ICryptHandler
{
	private readonly byte[] encryptionKey;

	private readonly byte[] ivKey;

	private static readonly object instanceLock = new object();

	private static AESCryptHandler instance = null;

	public static AESCryptHandler GetInstance
	{
		get
		{
			lock (instanceLock)
			{
				if (instance == null)
				{
					instance = new AESCryptHandler();
				}
				return instance;
			}
		}
	}

	public byte[] EncryptionKey => encryptionKey;

	public byte[] IVKey => ivKey;

	private AESCryptHandler()
	{
		// Pads with '*' and then cuts to 16 characters, so machine name HOST gives
		// HOST************.
		string keyText = Environment.MachineName.PadRight(16, '*').Substring(0, 16);
		encryptionKey = Encoding.UTF8.GetBytes(keyText);
		ivKey = Encoding.UTF8.GetBytes(Resource.IVKey);
	}

	public byte[] Encrypt(byte[] plainText, byte[] IV, byte[] key, bool isPaddingModeEnabled = false, PaddingMode paddingMode = PaddingMode.None)
	{
		if (Convert.ToBoolean(Resource.IsEncryptionEnabled))
		{
			int length = ((plainText == null) ? 0 : plainText.Length);
			using Aes aes = CreateAES(IV, key, isPaddingModeEnabled, paddingMode);
			using ICryptoTransform encryptor = aes.CreateEncryptor();
			return encryptor.TransformFinalBlock(plainText, 0, length);
		}
		return plainText;
	}

	public byte[] Decrypt(byte[] cipherText, byte[] IV, byte[] key, bool isPaddingModeEnabled = false, PaddingMode paddingMode = PaddingMode.None)
	{
		if (Convert.ToBoolean(Resource.IsEncryptionEnabled))
		{
			int length = ((cipherText == null) ? 0 : cipherText.Length);
			using Aes aes = CreateAES(IV, key, isPaddingModeEnabled, paddingMode);
			using ICryptoTransform decryptor = aes.CreateDecryptor();
			return decryptor.TransformFinalBlock(cipherText, 0, length);
		}
		return cipherText;
	}

	private Aes CreateAES(byte[] IV, byte[] key, bool isPaddingModeEnabled = false, PaddingMode paddingMode = PaddingMode.None)
	{
		Aes aes = Aes.Create();
		aes.Key = key;
		aes.IV = IV;
		// Without the flag, the Aes default padding (PKCS7) stays in effect and paddingMode is
		// ignored.
		if (isPaddingModeEnabled)
		{
			aes.Padding = paddingMode;
		}
		return aes;
	}
}
