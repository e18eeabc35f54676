/*
 * Result codes of the crypto helpers; each StringValue is the text ToStringValue returns.
 */
using TaltaRen;

namespace CrossCutter.Crypto
{
    public enum CommonReturnCode
    {
        [StringValue("Success")]
        Success = 0,
        [StringValue("Invalid argument")]
        InvalidArgument = 1,
        [StringValue("Encryption failed")]
        EncryptionFailed = 2
    }
}
