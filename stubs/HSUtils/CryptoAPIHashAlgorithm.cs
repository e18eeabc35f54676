// Stands in for the vendor HSUtils library: the CryptoAPI ALG_ID values of the hashes (wincrypt.h).
namespace HSUtils
{
    public enum CryptoAPIHashAlgorithm : uint
    {
        CALG_SHA1 = 0x8004,
        CALG_SHA_256 = 0x800C,
        CALG_SHA_384 = 0x800D,
        CALG_SHA_512 = 0x800E
    }
}
