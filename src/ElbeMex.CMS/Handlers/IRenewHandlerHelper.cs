/*
 * Runs certificate renewal for a subject card once the card service and callback wrapper have been
 * set.
 */
using ExternalServices.CardServices;
using ExternalServices.Model.Types;

namespace ElbeMex.CMS.Handlers
{
    public interface IRenewHandlerHelper
    {
        void RunRenew();
        CardService SubjectCardService { set; }
        ICallbackWrapper CallbackWrapper { set; }
        void SetupBackEndCmsData(BackEndOpType backEndOpType);
    }
}
