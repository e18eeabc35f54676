/*
 * Validates the cards held by a RaAndUnknownSubjectServiceProvider before subject smartcard
 * details are fetched. Validate casts the assigned provider and asks the shared helper whether two
 * cards are present. It then checks that an RA card can be obtained, and then a subject card. Each
 * step returns its failed Response straight back, so the first failure ends the chain and later
 * steps never run.
 */
using ExternalServices.Model.Constants;
using ExternalServices.Model.Responses;
using ElbeMex.CMS.ServiceProvider;
using NLog;

namespace ElbeMex.CMS.ServiceProviderValidation;

/// <summary>
///     Performs specific validation checks that have to pass for RA and subject cards to be used in the
///     GetSmartcardDetails endpoint.
/// </summary>
public class GetSubjectSmartcardDetailsServiceProviderValidator : BaseServiceProviderValidator {
    protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Set by Validate from CmsProcessServiceProvider; both private checks read it, so they work
    /// only after that cast.
    /// </summary>
    private RaAndUnknownSubjectServiceProvider _serviceProvider;
    public GetSubjectSmartcardDetailsServiceProviderValidator(IServiceProviderValidatorHelper serviceProviderValidatorHelper) {
        _serviceProviderValidatorHelper = serviceProviderValidatorHelper;
    }

    public override Response Validate() {
        Logger.Debug("Starting validation checks for GetSubjectSmartcardDetails");
        var response = new Response
        {
            IsSuccess = true
        };

        // CmsProcessServiceProvider must be assigned before Validate runs; a provider of another
        // type makes this cast throw InvalidCastException.
        _serviceProvider = (RaAndUnknownSubjectServiceProvider) CmsProcessServiceProvider;
        var checkTwoCardsResponse = _serviceProviderValidatorHelper.CheckTwoCardsPresent(_serviceProvider);
        if (!checkTwoCardsResponse.IsSuccess) return checkTwoCardsResponse;

        Logger.Debug("Correct number of cards");

        var raCardResponse = CheckRACard();
        if (!raCardResponse.IsSuccess) return raCardResponse;

        Logger.Debug("RA card checked");

        var subjectCardResponse = CheckSubjectCard();
        if (!subjectCardResponse.IsSuccess) return subjectCardResponse;

        Logger.Debug("Subject card checked");

        return response;
    }


    private Response CheckRACard() {
        var response = new Response
        {
            IsSuccess = true
        };

        if (_serviceProvider.GetRaCardService() == null) {
            Logger.Info("ServiceProvider validation failed: No RA card present");
            response.IsSuccess = false;
            response.ErrorMessage = ConstantStrings.ERR5017_MESSAGE;
            return response;
        }

        return response;
    }

    private Response CheckSubjectCard() {
        var response = new Response
        {
            IsSuccess = true
        };

        // A missing subject card gives ERR5005, unlike the ERR5017 used for a missing RA card, so
        // callers can tell the two failures apart.
        if (_serviceProvider.GetSubjectCardService() == null) {
            Logger.Info("ServiceProvider validation failed: No valid subject card present");
            response.ErrorMessage = ConstantStrings.ERR5005_MESSAGE;
            response.IsSuccess = false;
            return response;
        }

        return response;
    }
}
