/*
 * Validates an RA card and a subject card for cancellation. Validate casts the provider to
 * RaAndSubjectServiceProvider and checks in turn that two cards are present, that the helper's
 * database lookup succeeds and that the helper does not find both to be RA cards. It then checks
 * that an RA card is present and that the subject card's serial number matches the request. No
 * middleware check is made in this chain. The first failing step's Response is returned and ends
 * validation.
 */
using ExternalServices.Model.Constants;
using ExternalServices.Model.Responses;
using ElbeMex.CMS.ServiceProvider;
using NLog;

namespace ElbeMex.CMS.ServiceProviderValidation;

/// <summary>
///     Performs specific validation checks that have to pass for RA and subject cards to be used in the
///     CancelSmartcard endpoint.
/// </summary>
public class RaAndSubjectServiceProviderValidator : BaseServiceProviderValidator {
    protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Set by Validate before either private check reads it.
    /// </summary>
    private RaAndSubjectServiceProvider _serviceProvider;

    public RaAndSubjectServiceProviderValidator(IServiceProviderValidatorHelper serviceProviderValidatorHelper) {
        _serviceProviderValidatorHelper = serviceProviderValidatorHelper;
    }

    public override Response Validate() {
        Logger.Debug("Starting validation checks for RA and subject cards.");
        var response = new Response
        {
            IsSuccess = true
        };

        // CmsProcessServiceProvider must already be assigned; a provider of another type makes
        // this cast throw InvalidCastException.
        _serviceProvider = (RaAndSubjectServiceProvider) CmsProcessServiceProvider;
        var checkTwoCardsResponse = _serviceProviderValidatorHelper.CheckTwoCardsPresent(_serviceProvider);
        if (!checkTwoCardsResponse.IsSuccess) return checkTwoCardsResponse;

        Logger.Debug("Successfully checked two cards are present");

        var getCardInfoFromDatabaseResponse = _serviceProviderValidatorHelper.GetCardInfoFromDatabase(_serviceProvider);
        if (!getCardInfoFromDatabaseResponse.IsSuccess) return getCardInfoFromDatabaseResponse;

        Logger.Debug("Successfully checked data from database");

        var bothAreRaCardsResponse = _serviceProviderValidatorHelper.CheckIfBothAreRACards(_serviceProvider);
        if (!bothAreRaCardsResponse.IsSuccess) return bothAreRaCardsResponse;

        Logger.Debug("Successfully checked both cards do not have same Uuid");

        var raCardResponse = CheckRACard();
        if (!raCardResponse.IsSuccess) return raCardResponse;

        Logger.Debug("RA card checked");

        var subjectCardResponse = CheckSubjectCard();
        if (!subjectCardResponse.IsSuccess) return subjectCardResponse;

        Logger.Debug("Subject card checked");
        return response;
    }


    private Response CheckRACard() {
        var response = new Response()
        {
            IsSuccess = true
        };

        if (_serviceProvider.GetRaCardService() == null) {
            Logger.Info("CancelServiceProvider validation failed: No RA card present");
            response.IsSuccess = false;
            // A missing RA card reports ERR5022, while problems with the subject card report
            // ERR5001.
            response.ErrorMessage = ConstantStrings.ERR5022_MESSAGE;
            return response;
        }

        return response;
    }


    private Response CheckSubjectCard() {
        var response = new Response
        {
            IsSuccess = true
        };

        var subjectCardService = _serviceProvider.GetSubjectCardService();
        if (subjectCardService == null) {
            Logger.Info("Card validation failed: No Subject card present");
            response.IsSuccess = false;
            response.ErrorMessage = ConstantStrings.ERR5001_MESSAGE;
            return response;
        }

        // Compares against SubjectCardSerialNo in the shared request held by CentralData; a
        // present card with a different serial fails with the same ERR5001 as an absent one.
        if (subjectCardService.Card.SerialNumber !=
            CentralData.CentralData.Request.SubjectCardSerialNo) {
            Logger.Info(
                "Card validation failed: Subject card serial number doesn't match that passed in from the UI.");
            response.IsSuccess = false;
            response.ErrorMessage = ConstantStrings.ERR5001_MESSAGE;
            return response;
        }

        return response;
    }
}
