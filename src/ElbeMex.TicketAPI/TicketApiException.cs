using System;

namespace ElbeMex.TicketAPI
{
    /// <summary>A Ticket API failure with the DLL's error code and description.</summary>
    public class TicketApiException : Exception
    {
        private const uint TCK_API_ERR_INTERNAL = 1;

        public TicketApiException(uint errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        /// <summary>
        /// Used for failures with no DLL code. They report code 1.
        /// </summary>
        public TicketApiException(string message) : this(TCK_API_ERR_INTERNAL, message)
        {
        }

        public uint ErrorCode { get; }
    }
}
