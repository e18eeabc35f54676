// Stands in for the vendor HSCryptoAPI library: the CryptSetProvParam parameters a PIN is set with (wincrypt.h).
namespace HSCryptoAPI
{
    public enum CRYPT_PARAM : uint
    {
        PP_KEYEXCHANGE_PIN = 32,
        PP_SIGNATURE_PIN = 33
    }
}
