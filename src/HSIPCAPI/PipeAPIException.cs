using System;

namespace HSIPCAPI
{
    /// <summary>
    /// Description of PipeAPIException.
    /// </summary>
    public class PipeAPIException : Exception
    {
        protected string _commonMessage;
        protected PipeAPIResultCode _value;

        /// <summary>
        /// Initializes a new instance of this class with a generic Error Code.
        /// </summary>
        public PipeAPIException(string message)
        {
            this._commonMessage = message;
            this._value = PipeAPIResultCode.EXCEPTION;
        }

        /// <summary>
        /// Initializes a new instance of this class.
        /// </summary>
        public PipeAPIException(PipeAPIResultCode value)
        {
            // With an empty message, Message holds only the error code text.
            this._commonMessage = string.Empty;
            this._value = value;
        }

        /// <summary>
        /// Initializes a new instance of this class .
        /// </summary>
        public PipeAPIException(string message, PipeAPIResultCode value)
        {
            this._commonMessage = message;
            this._value = value;
        }

        /// <summary>
        /// Gets a message that describes the current PipeAPI Exception.
        /// </summary>
        public override string Message
        {
            get
            {
                string msg = string.Empty;

                if (!string.IsNullOrEmpty(_commonMessage))
                {
                    msg = _commonMessage;
                    bool charBackstepped = false;
                    // Walks back over trailing spaces to the last real character so the error code
                    // always starts a new sentence. "Failed" becomes "Failed. " and "Failed  "
                    // becomes "Failed.  ", with the existing spaces kept as the gap.
                    for (int i = _commonMessage.Length - 1; i > 0; i--)
                    {
                        if (msg[i] == ' ')
                        {
                            charBackstepped = true;
                            continue;
                        }

                        // Don't touch '.' char or end of sentence/message char.
                        if (msg[i] == '.')
                        {
                            break;
                        }

                        if (charBackstepped)
                        {
                            msg = msg.Insert(i + 1, ".");
                            break;
                        }
                        msg = msg.Insert(i + 1, ". ");
                        break;
                    }
                }
                // The cast to uint prints the code as eight hex digits, so 5 gives "(0x00000005)".
                // The enum member name follows.
                msg += string.Format("PipeAPI Error Code: (0x{0:X8}) {1}", (uint)_value, _value);
                return msg;
            }
        }

        /// <summary>
        /// Gets the Return code associated with the last API call.
        /// </summary>
        public PipeAPIResultCode ReturnCode
        {
            get { return this._value; }
        }


    }
}
