/*
 * Checks and then changes the user PIN on a subject card.
 */
using ExternalServices.CardServices;

namespace ElbeMex.CMS.Handlers
{
    public interface IChangePinHandlerHelper
    {
        void ValidateUserPin(CardService subjectCardService);
        void ChangeUserPin(CardService subjectCardService);
    }
}
