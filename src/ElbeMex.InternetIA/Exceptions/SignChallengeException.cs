/*
 * Exception carrying a numeric code from ErrorCodes, which the hub's SignChallenge turns into a
 * failed response with that same code.
 */
using System;

namespace ElbeMex.InternetIA.Exceptions
{
    public class SignChallengeException : Exception
    {
        private static readonly string DefaultMessage = $"{nameof(IServerSigner.SignChallenge)} method failed.";
        /// <summary>
        /// Stays 0 when either constructor without a code is used.
        /// </summary>
        public uint ErrorCode { get; set; }

        public SignChallengeException() : base(DefaultMessage)
        {
        }

        public SignChallengeException(string message) : base(message)
        {
        }

        public SignChallengeException(string message, uint errorCode) : base(message)
        {
            ErrorCode = errorCode;
        }
    }
}
