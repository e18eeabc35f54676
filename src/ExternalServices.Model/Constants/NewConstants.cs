/*
 * Defines integer status codes for a locked card and a wrong passcode.
 */
namespace ExternalServices.Model.Constants
{
    public class NewConstants
    {
        public NewConstants()
        {
        }

        public static readonly int CARD_LOCKED = 6000;
        public static readonly int PASSCODE_WRONG = 6001;
    }
}
