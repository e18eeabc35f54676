/*
 * Maps internal error message constants to the smaller set of messages shown in self-service,
 * matching by exact string equality.
 */
using ExternalServices.Model.Constants;

namespace ElbeMex.CMS.Utility
{
    public static class SelfServiceMessageTranslator
    {
        /// <summary>
        /// ERR1004, ERR1008, ERR1009 and ERR1010 pass through unchanged. ERR5000 and ERR5001 both
        /// become ERR1000, ERR5004 becomes ERR1001, ERR5045 becomes ERR1003 and ERR5027 becomes
        /// ERR1011. Every other message becomes the generic ERR1002.
        /// </summary>
        public static string TranslateMessage(string message)
        {
            string userMessage = string.Empty;

            if (message == ConstantStrings.ERR1004
                || message == ConstantStrings.ERR1008
                || message == ConstantStrings.ERR1009
                || message == ConstantStrings.ERR1010)
            {
                userMessage = message;
            }
            else if (message == ConstantStrings.ERR5000_MESSAGE) //Subject: Card not recognised
            {
                userMessage = ConstantStrings.ERR1000;
            }
            else if (message == ConstantStrings.ERR5001_MESSAGE) //Subject: Card not recognised
            {
                userMessage = ConstantStrings.ERR1000;
            }
            else if (message == ConstantStrings.ERR5004_MESSAGE) //Subject: Card in use
            {
                userMessage = ConstantStrings.ERR1001;
            }
            else if (message == ConstantStrings.ERR5045_MESSAGE) //Multiple Smartcards detected
            {
                userMessage = ConstantStrings.ERR1003;
            }
            else if (message == ConstantStrings.ERR5027_MESSAGE) //Applet without certificate detected
            {
                userMessage = ConstantStrings.ERR1011;
            }
            else
            {
                userMessage = ConstantStrings.ERR1002;
            }

            return userMessage;
        }
    }
}
