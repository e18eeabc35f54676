/*
 * Provides card operations for CMS processes that report failure by throwing CmsProcessException.
 * One checks the request's user PIN against the subject card; the other locks a card when the
 * request's issuance type is the locked one.
 */
using System;
using ExternalServices.CardServices;
using ExternalServices.Model.Constants;
using ExternalServices.Model.Exceptions;
using ExternalServices.Model.Responses;
using ExternalServices.Model.Types;
using NLog;
using CentralData;

namespace ElbeMex.CMS.Utility
{
    public static class PinUtility
    {
        public static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public static void ValidateUserPin(CardService subjectCardService)
        {
            Logger.Info("ValidateUserPin starting");
            var verifyPasscodeResponse = subjectCardService.ValidateUserPin(CentralData.CentralData.Request.UserPin);

            // A null response counts as failure: the null-conditional yields null, which is not
            // equal to true.
            if (verifyPasscodeResponse?.IsSuccess != true)
            {
                Logger.Info("ValidateUserPin method call failed");

                CmsProcessStatus cmsProcessStatus = null;
                
                // The card's error code picks the message: a locked card gives ERR5003, a wrong
                // passcode gives ERR5002 with the retry count filled in, and anything else,
                // including a null response, gives ERR5017.
                if (verifyPasscodeResponse?.ErrorCode == NewConstants.CARD_LOCKED)
                {
                    cmsProcessStatus = new CmsProcessStatus(
                        ConstantStrings.VERIFY_SMARTCARDPIN, StatusType.ERROR, ConstantStrings.ERR5003_MESSAGE);
                }
                else if (verifyPasscodeResponse?.ErrorCode == NewConstants.PASSCODE_WRONG)
                {
                    //response.Data contains the number of retries remaining
                    var userMsg = ConstantStrings.ERR5002_MESSAGE.Replace(
                        ConstantStrings.PIN_RETRY_COUNT_PARAMETER, verifyPasscodeResponse.Data.ToString());

                    // The retry-count placeholder in ERR5002 is replaced with the text of Data, so
                    // a Data of 2 puts "2" into the message.
                    cmsProcessStatus = new CmsProcessStatus(
                        ConstantStrings.VERIFY_SMARTCARDPIN, StatusType.ERROR, userMsg);
                }
                else
                {
                    cmsProcessStatus = new CmsProcessStatus(
                        ConstantStrings.VERIFY_SMARTCARDPIN, StatusType.ERROR, ConstantStrings.ERR5017_MESSAGE);
                }
                throw new CmsProcessException(cmsProcessStatus);
            }

            Logger.Info("ValidateUserPin method call successful.");
        }

        /// <summary>
        /// Locks the card only for a locked issuance; any other issuance type leaves the card
        /// untouched.
        /// </summary>
        public static void BlockSmartcard(CardService cardService)
        {
            if (CentralData.CentralData.Request.IssuanceType == Constants.ISSUANCE_TYPE_LOCKED)
            {
                Logger.Info("Blocking the smartcard as this is a locked issuance.");
                BlockCard(cardService);
            }
        }

        private static void BlockCard(CardService cardService)
        {
            cardService.LockSmartcard();
        }
    }
}
