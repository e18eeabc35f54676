/*
 * Provides the shared validation steps that service provider validators chain together. Each step
 * returns a Response with IsSuccess and, on failure, an error message constant, after logging the
 * reason. The card-count checks and the UUID comparison only read the provider's card list.
 * GetCardInfoFromDatabase also writes database details and UUIDs onto each card, so any check that
 * compares UUIDs needs it to run first. Subject-card checks rely on the provider's own choice of
 * subject card.
 */
using System;
using CentralData;
using ExternalServices.CardServices;
using ExternalServices.CMS;
using ExternalServices.Model.CmsData;
using ExternalServices.Model.Constants;
using ExternalServices.Model.Responses;
using ExternalServices.Model.Types;
using ElbeMex.CMS.ServiceProvider;
using NLog;

namespace ElbeMex.CMS.ServiceProviderValidation
{
    public class ServiceProviderValidatorHelper : IServiceProviderValidatorHelper
    {
        private readonly ICmsService _cmsService;
        protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public ServiceProviderValidatorHelper(ICmsService cmsService)
        {
            _cmsService = cmsService;
        }

        /// <summary>
        /// Requires exactly one card: zero cards fail with ERR5000, and more than one fails with
        /// ERR5045.
        /// </summary>
        public Response CheckOneCardPresent(BaseServiceProvider serviceProvider)
        {
            Response response = new Response { IsSuccess = true };

            if (serviceProvider.GetCardServices().Count == 0)
            {
                Logger.Info("SubjectServiceProvider validation failed: No cards present");
                response.IsSuccess = false;
                response.ErrorMessage = ConstantStrings.ERR5000_MESSAGE;
                return response;
            }

            if (serviceProvider.GetCardServices().Count > 1)
            {
                Logger.Info("SubjectServiceProvider validation failed: More than one card present");
                response.IsSuccess = false;
                response.ErrorMessage = ConstantStrings.ERR5045_MESSAGE;
                return response;
            }

            return response;
        }

        /// <summary>
        /// Requires exactly two cards: zero or one card fails with ERR5000, and three or more fail
        /// with ERR5007.
        /// </summary>
        public Response CheckTwoCardsPresent(BaseServiceProvider serviceProvider)
        {
            Response response = new Response { IsSuccess = true };

            if (serviceProvider.GetCardServices().Count == 0)
            {
                Logger.Info("ServiceProvider validation failed: No cards present");
                response.IsSuccess = false;
                response.ErrorMessage = ConstantStrings.ERR5000_MESSAGE;
                return response;
            }

            if (serviceProvider.GetCardServices().Count == 1)
            {
                Logger.Info("ServiceProvider validation failed: Only one card present");
                response.IsSuccess = false;
                response.ErrorMessage = ConstantStrings.ERR5000_MESSAGE;
                return response;
            }

            if (serviceProvider.GetCardServices().Count > 2)
            {
                Logger.Info("ServiceProvider validation failed: More than 2 cards present");
                response.IsSuccess = false;
                response.ErrorMessage = ConstantStrings.ERR5007_MESSAGE;
                return response;
            }

            return response;
        }

        /// <summary>
        /// Looks up every present card in the CMS database by serial number and ATR, stopping at
        /// the first card that fails. A card passes only if the call succeeds, returns data, has
        /// ErrorId 0 and has a non-null Uuid. The card then takes that record as its CardDetails
        /// and that Uuid as its own, replacing whatever UUID it held before.
        /// </summary>
        public Response GetCardInfoFromDatabase(BaseServiceProvider serviceProvider)
        {
            Response response = new Response { IsSuccess = true };

            foreach (var cardService in serviceProvider.GetCardServices())
            {
                // In an RA renewal, a card whose serial number differs from the request's subject
                // serial is looked up with the MANAGE life-cycle ID; every other card, and every
                // other process, passes null instead.
                DataResponse<CardDetails> smartcardDeviceResponse;
                //allow locked/compromised/deactivated/destroyed/discarded.  Don't check that cards are blank either at this point.
                if (CentralData.CentralData.Request.LifeCycleId == LifeCycleIds.RA_RENEW
                    && cardService.Card.SerialNumber != CentralData.CentralData.Request.SubjectCardSerialNo)
                {
                    // Renew and subject card is different to smartcard inserted.
                    // Can happen if card has been replaced and the issue ID/CSN calls service desk card activation process,
                    // which unlinks the old card. 
                    // This would allow the RA to renew a subject using a different card to the one stored in the db.
                    // This is to stop allowing the wrong card being activated/renewed by an RA. 
                    smartcardDeviceResponse = _cmsService.GetSmartCardDevice(
                        null, cardService.Card.SerialNumber, 
                        cardService.Card.ATR, false, LifeCycleIds.MANAGE);
                }
                else
                {
                    smartcardDeviceResponse = _cmsService.GetSmartCardDevice(
                        null, cardService.Card.SerialNumber, cardService.Card.ATR, false, null);
                }

                if (!smartcardDeviceResponse.IsSuccess)
                {
                    Logger.Info("ServiceProvider validation failed: card database check failed");
                    response.IsSuccess = false;
                    response.ErrorMessage = ConstantStrings.ERR5029_MESSAGE;
                    return response;
                }

                // A successful call with no data means the card is not in the database, reported
                // with the same ERR5029 as a failed call.
                if (smartcardDeviceResponse.Data == null)
                {
                    //should be an error if card not showing up in database
                    Logger.Info("Card is NOT present in database.");
                    response.IsSuccess = false;
                    response.ErrorMessage = ConstantStrings.ERR5029_MESSAGE;
                    return response;
                }
                // A nonzero ErrorId is logged with its database message but shown to the user as
                // ERR5022.
                if (smartcardDeviceResponse.Data.ErrorId != 0)
                {
                    Logger.Info($"Error: GetSmartCardDevice call failure: errorId: {smartcardDeviceResponse.Data.ErrorId}, " +
                        $"errorMessage: {smartcardDeviceResponse.Data.ErrorMessage}.");
                    response.IsSuccess = false;
                    response.ErrorMessage = ConstantStrings.ERR5022_MESSAGE; //Contact desk error message
                    return response;
                }
                if (smartcardDeviceResponse.Data.Uuid == null)
                {
                    Logger.Info("Card IS present in main database card table, as expected.  However Uuid returned is null.  Can't continue with operation.");
                    response.IsSuccess = false;
                    response.ErrorMessage = ConstantStrings.ERR5029_MESSAGE;
                    return response;
                }
                Logger.Info("Card IS present in main database card table, as expected.");
                // This mutates the card objects held by the provider, so later UUID comparisons
                // and subject lookups see the database UUID.
                cardService.Card.CardDetails = smartcardDeviceResponse.Data;
                cardService.Card.Uuid = cardService.Card.CardDetails.Uuid;
            }

            return response;
        }

        /// <summary>
        /// Compares only the UUIDs of the first two cards and fails with ERR5044 when they are
        /// equal, which includes both being null. It indexes positions 0 and 1 directly, so it must
        /// follow CheckTwoCardsPresent, and it needs GetCardInfoFromDatabase first for database
        /// UUIDs.
        /// </summary>
        public Response CheckIfBothAreRACards(BaseServiceProvider serviceProvider)
        {
            Response response = new Response { IsSuccess = true };

            var cardServices = serviceProvider.GetCardServices();
            CardService cs1 = cardServices[0];
            CardService cs2 = cardServices[1];
            string uuid1 = cs1.Card.Uuid;
            string uuid2 = cs2.Card.Uuid;
            if (uuid1 == uuid2)
            {
                Logger.Info("ServiceProvider validation failed: Both cards present are for the same Uuid.");
                response.IsSuccess = false;
                response.ErrorMessage = ConstantStrings.ERR5044_MESSAGE;
                return response;
            }

            return response;
        }

        /// <summary>
        /// A missing subject card fails with ERR5022, and non-Oberthur cards pass without further
        /// checks. An Oberthur card fails with ERR5034 unless the shared platform data reports the
        /// latest OT middleware installed.
        /// </summary>
        public Response CheckIsLatestOTMiddleware(BaseServiceProvider serviceProvider)
        {
            Response response = new Response { IsSuccess = true };

            var subjectCardService = serviceProvider.GetSubjectCardService();
            if (subjectCardService == null)
            {
                response.ErrorMessage = ConstantStrings.ERR5022_MESSAGE;
                response.IsSuccess = false;
                return response;
            }

            //If card is Cosmopolitan then we don't need to do these checks
            if (subjectCardService.Card.Type != CardType.Oberthur)
            {
                Logger.Info("Subject card is not an Oberthur card, so don't need OT middleware.");
                return response;
            }

            //If not, fail validation.
            if (!CentralData.CentralData.PlatformData.IsLatestOTMiddlewareInstalled)
            {
                Logger.Info("ServiceProvider validation failed: ot middleware either not installed or not at latest version.");
                response.IsSuccess = false;
                response.ErrorMessage = ConstantStrings.ERR5034_MESSAGE;
                return response;
            }

            return response;
        }
    }
}
