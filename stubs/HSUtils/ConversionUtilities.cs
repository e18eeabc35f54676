// Stands in for the vendor HSUtils library: byte/hex conversion.
using System;
using System.Linq;

namespace HSUtils
{
    public static class ConversionUtilities
    {
        /// <summary>Upper-case hex pairs joined by the separator, e.g. "3B 7D 94".</summary>
        public static string ByteArrayToHexString(byte[] data, string separator)
        {
            if (data == null) return string.Empty;
            return string.Join(separator ?? string.Empty, data.Select(b => b.ToString("X2")));
        }
    }
}
