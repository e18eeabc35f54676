/*
 * Validates a single subject card before a self-service renewal. Validate casts the provider to
 * SubjectServiceProvider and asks the shared helper to check the one-card count, then to load card
 * data from the database. It then confirms that the subject card matches the request's serial
 * number and finally hands the provider to the renewal-specific helper for its platform checks.
 * Each step returns its failed Response unchanged, so the first failure ends validation.
 */
using ExternalServices.Model.Constants;
using ExternalServices.Model.Responses;
using ElbeMex.CMS.ServiceProvider;
using ElbeMex.CMS.ServiceProviderValidation;
using NLog;

namespace ElbeMex.CMS.ServiceProviderValidation;

public class SelfRenewServiceProviderValidator : BaseServiceProviderValidator
{
    protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    private SubjectServiceProvider _serviceProvider;

    /// <summary>
    /// Separate from the shared helper in the base class, and used only for the final platform
    /// checks.
    /// </summary>
    private ISelfRenewServiceProviderValidatorHelper _selfRenewServiceProviderValidatorHelper;
    public SelfRenewServiceProviderValidator(IServiceProviderValidatorHelper serviceProviderValidatorHelper, ISelfRenewServiceProviderValidatorHelper selfRenewServiceProviderValidatorHelper)
    {
        _serviceProviderValidatorHelper = serviceProviderValidatorHelper;
        _selfRenewServiceProviderValidatorHelper = selfRenewServiceProviderValidatorHelper;
    }
    public override Response Validate()
    {
        Logger.Debug("Starting validation checks for subject card.");
        var response = new Response
        {
            IsSuccess = true
        };

        _serviceProvider = (SubjectServiceProvider)CmsProcessServiceProvider;
        var checkOneCardResponse = _serviceProviderValidatorHelper.CheckOneCardPresent(_serviceProvider);
        if (!checkOneCardResponse.IsSuccess) return checkOneCardResponse;

        Logger.Debug("Successfully checked one card is present");

        var getCardInfoFromDatabaseResponse = _serviceProviderValidatorHelper.GetCardInfoFromDatabase(_serviceProvider);
        if (!getCardInfoFromDatabaseResponse.IsSuccess) return getCardInfoFromDatabaseResponse;

        Logger.Debug("Successfully checked data from database");

        var subjectCardResponse = CheckSubjectCard();
        if (!subjectCardResponse.IsSuccess) return subjectCardResponse;

        Logger.Debug("Subject card checked");

        // The platform checks run only after the card has been matched to the request, so they are
        // never reached for a missing or wrong card.
        var renewCheckResponse = _selfRenewServiceProviderValidatorHelper.SelfRenewPlatformChecks(_serviceProvider);
        if (!renewCheckResponse.IsSuccess)
        {
            return renewCheckResponse;
        }

        Logger.Debug("Self Renew platform checks completed.");

        return response;
    }
    private Response CheckSubjectCard()
    {
        var response = new Response()
        {
            IsSuccess = true
        };

        var subjectCardService = _serviceProvider.GetSubjectCardService();
        if (subjectCardService == null)
        {
            Logger.Info("Card validation failed: No Subject card present");
            response.IsSuccess = false;
            response.ErrorMessage = ConstantStrings.ERR5001_MESSAGE;
            return response;
        }

        // The serial number on the card must equal SubjectCardSerialNo in the shared request; a
        // mismatch reports ERR5001, the same message as a missing card.
        if (
            subjectCardService.Card.SerialNumber !=
            CentralData.CentralData.Request.SubjectCardSerialNo
        )
        {
            Logger.Info("Card validation failed: Subject card serial number doesn't match that passed in from the UI.");
            response.IsSuccess = false;
            response.ErrorMessage = ConstantStrings.ERR5001_MESSAGE;
            return response;
        }
        return response;
    }
}
