using HSUtils;
using System;
using System.Linq;

namespace CydaNix
{
    public class SignatureConfirmationUIException : Exception
    {
        #region properties
        public SigUIErrors ErrorCode { get; }
        /// <summary>
        /// Appends the code as eight hex digits plus its text. A code not below MAX_VALUES shows
        /// the MAX_VALUES text instead.
        /// </summary>
        public override string Message
        {
            get
            {
                string exceptionStr = String.Empty;
                if (ErrorCode < SigUIErrors.MAX_VALUES)
                {
                    exceptionStr = _message + ". Error Code: (0x" + ((int)ErrorCode).ToString("X8") + ") " + ErrorCode.ToStringValue();
                }
                else
                {
                    exceptionStr = _message + ". Error Code: (0x" + ((int)ErrorCode).ToString("X8") + ") " + SigUIErrors.MAX_VALUES.ToStringValue();
                }
                return exceptionStr;
            }
        }
        #endregion

        #region constructors and destructors

        /// <summary>
        /// Create a C# managed exception object that converts the Windows style HRESULT to C# ErrorCode custom enum.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="errCode"></param>
        public SignatureConfirmationUIException(string message, SigUIErrors errCode): base(message)
        {
            _message = message;
            ErrorCode = errCode;
        }

        /// <summary>
        /// Create a C# managed exception object from a Windows style error code.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="winErrorCode"></param>
        public SignatureConfirmationUIException(string message, int winErrorCode) : base(message)
        {
            _message = message;
            // The Windows code is cast as is, so its numeric value is kept whether or not
            // SigUIErrors names it.
            ErrorCode = (SigUIErrors)winErrorCode;
        }
        #endregion

        /// <summary>
        /// The caller's text without the suffix, kept because Message is overridden.
        /// </summary>
        protected string _message;
    }
}
