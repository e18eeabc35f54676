/*
 * Checks the current user PIN on a card and then replaces it with a new one, taking both PINs from
 * the shared request in CentralData.CentralData.Request. Each method makes one call on the given
 * card service. On a null or unsuccessful response it throws CmsProcessException carrying an error
 * status for the change-PIN step. Callers run ValidateUserPin before ChangeUserPin.
 */
using NLog;
using ExternalServices.CardServices;
using ExternalServices.Model.Constants;
using ExternalServices.Model.Exceptions;
using ExternalServices.Model.Responses;
using ExternalServices.Model.Types;
using CentralData;

namespace ElbeMex.CMS.Handlers
{
    public class ChangePinHandlerHelper : IChangePinHandlerHelper
    {
        protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        
        public void ValidateUserPin(CardService subjectCardService)
        {
            string userPin = CentralData.CentralData.Request.UserPin;
            var dataResponse = subjectCardService.ValidateUserPin(userPin);
            // A null response counts as failure: the null-conditional yields null and the ?? true
            // turns that into the failure branch.
            if (!dataResponse?.IsSuccess ?? true)
            {
                Logger.Info("ValidateUserPin method call failed");

                CmsProcessStatus cmsProcessStatus = null;

                // A locked card and a wrong PIN each get their own message; any other error code,
                // or a null response, falls through to the generic message.
                if (dataResponse?.ErrorCode == NewConstants.CARD_LOCKED)
                { 
                    cmsProcessStatus = new CmsProcessStatus(ConstantStrings.CHANGE_SMARTCARDPIN, StatusType.ERROR, ConstantStrings.ERR5003_MESSAGE);
                }
                else if (dataResponse?.ErrorCode == NewConstants.PASSCODE_WRONG)
                {         
                    // For a wrong PIN the response Data is written into the retry-count
                    // placeholder of the message; for example, Data of 2 puts "2" into the text.
                    string errMsg = ConstantStrings.ERR5002_MESSAGE.Replace(ConstantStrings.PIN_RETRY_COUNT_PARAMETER, dataResponse.Data.ToString());
                    cmsProcessStatus = new CmsProcessStatus(ConstantStrings.CHANGE_SMARTCARDPIN, StatusType.ERROR, errMsg);
                }
                else
                {             
                    cmsProcessStatus = new CmsProcessStatus(ConstantStrings.CHANGE_SMARTCARDPIN, StatusType.ERROR, ConstantStrings.ERR5017_MESSAGE);
                }

                throw new CmsProcessException(cmsProcessStatus);
            }
            Logger.Info("ValidateUserPin completed successfully");
        }
        
        public void ChangeUserPin(CardService subjectCardService)
        {
            string userPin = CentralData.CentralData.Request.UserPin;
            string newUserPin = CentralData.CentralData.Request.NewUserPin;
            var response = subjectCardService.ChangeUserPin(userPin, newUserPin);
            // As in ValidateUserPin, a null response is treated the same as a failed one.
            if (!response?.IsSuccess ?? true)
            {
                Logger.Info("ChangeUserPin method call failed");
                throw new CmsProcessException(new CmsProcessStatus(ConstantStrings.CHANGE_SMARTCARDPIN, StatusType.ERROR, ConstantStrings.ERR5019_MESSAGE));
            }
            Logger.Info("ChangeUserPin completed successfully");
        }
    }
}
