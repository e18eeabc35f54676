/*
 * Validates the single card presented for a serial number request. Validate casts the provider to
 * UnknownSubjectServiceProvider, asks the helper for the one-card count, then requires that a
 * subject card can be obtained. No serial number comparison or database lookup is made in this
 * chain.
 */
using ExternalServices.Model.Constants;
using ExternalServices.Model.Responses;
using ElbeMex.CMS.ServiceProvider;
using NLog;

namespace ElbeMex.CMS.ServiceProviderValidation;

/// <summary>
///     Performs specific validation checks that have to pass for RA and subject cards to be used in the
///     SelfServiceGetSerialNumber endpoint.
/// </summary>
public class SelfServiceGetSerialNumberServiceProviderValidator : BaseServiceProviderValidator {
    protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Assigned in Validate; CheckSubjectCard reads it and only works after that.
    /// </summary>
    private UnknownSubjectServiceProvider _serviceProvider;

    public SelfServiceGetSerialNumberServiceProviderValidator(IServiceProviderValidatorHelper serviceProviderValidatorHelper) {
        _serviceProviderValidatorHelper = serviceProviderValidatorHelper;
    }

    public override Response Validate() {
        Logger.Debug("Starting validation checks for RA and subject cards.");
        var response = new Response
        {
            IsSuccess = true
        };

        _serviceProvider = (UnknownSubjectServiceProvider) CmsProcessServiceProvider;
        var checkOneCardResponse = _serviceProviderValidatorHelper.CheckOneCardPresent(_serviceProvider);
        if (!checkOneCardResponse.IsSuccess) return checkOneCardResponse;

        Logger.Debug("Correct number of cards");

        var subjectCardResponse = CheckSubjectCard();
        if (!subjectCardResponse.IsSuccess) return subjectCardResponse;

        Logger.Debug("Subject card checked");

        return response;
    }

    private Response CheckSubjectCard() {
        var response = new Response()
        {
            IsSuccess = true
        };

        // Only presence is required: any subject card passes whatever its serial number, and a
        // missing one reports ERR5001.
        if (_serviceProvider.GetSubjectCardService() == null) {
            Logger.Info("Card validation failed: No Subject card present");
            response.IsSuccess = false;
            response.ErrorMessage = ConstantStrings.ERR5001_MESSAGE;
            return response;
        }

        return response;
    }
}
