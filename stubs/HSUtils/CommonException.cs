// Stands in for the vendor HSUtils library: its exception carrying a CommonReturnCode.
using System;

namespace HSUtils
{
    public class CommonException : Exception
    {
        public CommonReturnCode returnCode { get; }

        public CommonException(string message) : base(message) { }

        public CommonException(string message, CommonReturnCode code) : base(message)
        {
            returnCode = code;
        }
    }
}
