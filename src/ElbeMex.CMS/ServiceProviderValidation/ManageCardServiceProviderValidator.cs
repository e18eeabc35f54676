/*
 * Validates the card setup for managing a smartcard by running ordered checks on a
 * RaAndUnknownSubjectServiceProvider. It returns the first failed Response, or a success when all
 * checks pass. Exactly two cards must be present. Both are then looked up in the database, which
 * also sets their UUIDs, and the two UUIDs must differ. Only after that are the RA and subject
 * cards resolved. The order matters because the subject is chosen by comparing each card's UUID
 * with the user's, and those UUIDs come from the database step.
 */
using ExternalServices.Model.Constants;
using ExternalServices.Model.Responses;
using NLog;
using ElbeMex.CMS.ServiceProvider;

namespace ElbeMex.CMS.ServiceProviderValidation
{
    // used for ManageSmartCard, which uses the RaAndUnknownSubjectServiceProvider

    public class ManageCardServiceProviderValidator : BaseServiceProviderValidator
    {
        /// <summary>
        /// Assigned at the start of each Validate call and read by the private checks, so those
        /// checks only work after that assignment.
        /// </summary>
        private RaAndUnknownSubjectServiceProvider _serviceProvider;

        protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public ManageCardServiceProviderValidator(IServiceProviderValidatorHelper serviceProviderValidatorHelper)
        {
            _serviceProviderValidatorHelper = serviceProviderValidatorHelper;
        }

        public override Response Validate()
        {
            Logger.Debug("Starting validation checks for Manage Smartcard");
            Response response = new Response {IsSuccess = true};
            // The cast throws InvalidCastException if the inherited CmsProcessServiceProvider is
            // any other provider type.
            _serviceProvider = (RaAndUnknownSubjectServiceProvider)CmsProcessServiceProvider;

            var twoCardsPresentResponse = _serviceProviderValidatorHelper.CheckTwoCardsPresent(_serviceProvider);
            if (!twoCardsPresentResponse.IsSuccess)
            {
                return twoCardsPresentResponse;
            }
            Logger.Debug("Correct number of cards");

            // Besides validating, this step overwrites each card's Uuid with the database value,
            // which the later UUID comparisons rely on.
            var cardInfoResponse = _serviceProviderValidatorHelper.GetCardInfoFromDatabase(_serviceProvider);
            if (!cardInfoResponse.IsSuccess)
            {
                return cardInfoResponse;
            }

            // Fails when both cards share a UUID; with distinct UUIDs, the subject lookup below
            // can pick the card that is not the user's.
            var bothAreRaCardsResponse = _serviceProviderValidatorHelper.CheckIfBothAreRACards(_serviceProvider);
            if (!bothAreRaCardsResponse.IsSuccess)
            {
                return bothAreRaCardsResponse;
            }

            var raCardResponse = CheckRACard();
            if (!raCardResponse.IsSuccess)
            {
                return raCardResponse;
            }
            Logger.Debug("RA card checked");

            var subjectCardResponse = CheckSubjectCard();
            if (!subjectCardResponse.IsSuccess)
            {
                return subjectCardResponse;
            }
            Logger.Debug("Subject card checked");

            return response;
        }

        private Response CheckRACard()
        {
            Response response = new Response { IsSuccess = true };

            if (_serviceProvider.GetRaCardService() == null)
            {
                Logger.Info("ServiceProvider validation failed: No RA card present");
                response.IsSuccess = false;
                response.ErrorMessage = ConstantStrings.ERR5017_MESSAGE;
                return response;
            }

            return response;
        }

        private Response CheckSubjectCard()
        {
            Response response = new Response { IsSuccess = true };

            // The provider returns null unless exactly two cards are present and one of them has a
            // UUID other than the user's.
            var subjectCardService = _serviceProvider.GetSubjectCardService();
            if (subjectCardService == null)
            {
                Logger.Info("ServiceProvider validation failed: No valid subject card present");
                response.ErrorMessage = ConstantStrings.ERR5022_MESSAGE;
                response.IsSuccess = false;
                return response;
            }

            // A subject UUID equal to the STRING_ZERO constant is rejected with ERR5005,
            // separately from the missing-card case.
            if (subjectCardService.Card.Uuid == ConstantStrings.STRING_ZERO)
            {
                Logger.Info("ServiceProvider validation failed: No valid subject card present");
                response.ErrorMessage = ConstantStrings.ERR5005_MESSAGE;
                response.IsSuccess = false;
                return response;
            }

            return response;
        }
    }
}
