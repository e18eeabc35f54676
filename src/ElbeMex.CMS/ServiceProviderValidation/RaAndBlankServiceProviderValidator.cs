/*
 * Validates an RA card and a blank card before a smartcard is issued. Validate casts the assigned
 * provider to RaAndBlankServiceProvider and runs a fixed chain. It checks that two cards are
 * present and that the RA card is known to the CMS database and owned by the requesting user. It
 * then checks that the inserted card is not already a subject card and is not printed for a
 * different subject, and finally runs the helper's OT middleware check. Both card checks call
 * ICmsService, and the RA check stores the record it fetched on the RA card. The first failing
 * step's Response is returned as is.
 */
using ExternalServices.CardServices;
using ExternalServices.CMS;
using ExternalServices.Model.Constants;
using ExternalServices.Model.Responses;
using ElbeMex.CMS.ServiceProvider;
using NLog;

namespace ElbeMex.CMS.ServiceProviderValidation;

/// <summary>
///     Performs specific validation checks that have to pass for RA and blank cards to be used in the
///     IssueSmartcard endpoint.
/// </summary>
public class RaAndBlankServiceProviderValidator : BaseServiceProviderValidator
{
    protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    private readonly ICmsService _cmsService;
    /// <summary>
    /// Protected so subclasses can read it; it is assigned only in Validate, and the private checks
    /// depend on that assignment having happened.
    /// </summary>
    protected RaAndBlankServiceProvider _serviceProvider;

    public RaAndBlankServiceProviderValidator(IServiceProviderValidatorHelper serviceProviderValidatorHelper, ICmsService cmsService)
    {
        _cmsService = cmsService;
        _serviceProviderValidatorHelper = serviceProviderValidatorHelper;
    }

    public override Response Validate()
    {
        // The provider must be set before Validate; a provider of another type makes this cast
        // throw InvalidCastException.
        _serviceProvider = (RaAndBlankServiceProvider)CmsProcessServiceProvider ;
        return RunIssuanceValidation();
    }

    /// <summary>
    ///     Method is used to run validation checks on ra and blank card passed in to issuance endpoint:
    ///     - checks correct number of cards for 'Issue' has been retrieved in ServiceProvider instance
    ///     - checks that those cards are blank cards and RA cards and not e.g. two subject cards
    ///     - checks the data present about ra card in database
    /// </summary>
    private Response RunIssuanceValidation()
    {
        Logger.Debug("Starting validation checks for issuance");
        var response = new Response
        {
            IsSuccess = true
        };

        // The card count is checked before any database lookup, so a wrong number of cards fails
        // without calling ICmsService.
        var checkTwoCardsResponse = _serviceProviderValidatorHelper.CheckTwoCardsPresent(_serviceProvider);
        if (!checkTwoCardsResponse.IsSuccess) return checkTwoCardsResponse;

        Logger.Debug("Correct number of cards");
        var raCardResponse = CheckRACard();
        if (!raCardResponse.IsSuccess) return raCardResponse;

        Logger.Debug("RA card checked");

        var blankCardResponse = CheckBlankCard();
        if (!blankCardResponse.IsSuccess) return blankCardResponse;

        Logger.Debug("Blank card checked");

        var isLatestOTMiddlewareResponse = _serviceProviderValidatorHelper.CheckIsLatestOTMiddleware(_serviceProvider);
        if (!isLatestOTMiddlewareResponse.IsSuccess) return isLatestOTMiddlewareResponse;

        Logger.Debug("OT Middleware checked");

        return response;
    }

    private Response CheckRACard()
    {
        var response = new Response
        {
            IsSuccess = true
        };

        var raCard = _serviceProvider.GetRaCardService();
        if (raCard == null)
        {
            Logger.Info("IssueServiceProvider validation failed: No RA card present");
            response.IsSuccess = false;
            response.ErrorMessage = ConstantStrings.ERR5022_MESSAGE;
            return response;
        }

        // Looks the RA card up by serial number and ATR, with the other arguments passed as null
        // or false. Every failure in this method reports the same ERR5022 message and differs only
        // in the log line.
        var smartcardDeviceResponse =
            _cmsService.GetSmartCardDevice(null, raCard.Card.SerialNumber, raCard.Card.ATR, false, null);

        // if database get API fails for unknown reason
        if (!smartcardDeviceResponse.IsSuccess)
        {
            Logger.Info("IssueServiceProvider validation failed: RA card database check failed");
            response.IsSuccess = false;
            response.ErrorMessage = ConstantStrings.ERR5022_MESSAGE;
            return response;
        }

        // result not found in database
        if (smartcardDeviceResponse.Data == null)
        {
            Logger.Info("IssueServiceProvider validation failed: RA card database failed to return results");
            response.IsSuccess = false;
            response.ErrorMessage = ConstantStrings.ERR5022_MESSAGE;
            return response;
        }

        // The RA card's database owner must be the user making the request; a card registered to
        // one UUID fails when the request's UserUuid is another, even though the card exists.
        if (smartcardDeviceResponse.Data.Uuid != CentralData.CentralData.Request.UserUuid)
        {
            Logger.Info("IssueServiceProvider validation failed: RA UUID doesn't match that in the database");
            response.IsSuccess = false;
            response.ErrorMessage = ConstantStrings.ERR5022_MESSAGE;
            return response;
        }

        Logger.Info("IssueServiceProvider - data successfully retrieved about RA card from database.");
        // Stored on the card only after every check has passed, so a failed validation leaves
        // CardDetails untouched by this method.
        raCard.Card.CardDetails = smartcardDeviceResponse.Data;
        return response;
    }

    private Response CheckBlankCard()
    {
        var response = new Response
        {
            IsSuccess = true
        };

        // A non-null subject card here is the card to be issued; when none is found, the loop
        // below works out a more specific message.
        var subjectCard = _serviceProvider.GetSubjectCardService();
        if(subjectCard == null)
        {
            var pairedCardUuid = string.Empty;
            // Keeps the Uuid of the last card whose Uuid differs from the requesting user's. With
            // one RA card owned by the user and one card issued to someone else, pairedCardUuid
            // ends as that other owner's UUID.
            foreach (var cardService in _serviceProvider.GetCardServices())
            {
                if(cardService.Card.Uuid != CentralData.CentralData.Request.UserUuid)
                {
                    pairedCardUuid = cardService.Card.Uuid;
                }
            }

            // A found UUID means the inserted card is already issued, so ERR5006 is sent with that
            // UUID substituted for its placeholder; otherwise the generic ERR5022 is used.
            if (pairedCardUuid != string.Empty)
            {
                Logger.Info($"IssueServiceProvider validation failed: No blank card present - non RA card is already issued to {pairedCardUuid}");
                response.ErrorMessage = ConstantStrings.ERR5006_MESSAGE.Replace(ConstantStrings.INSERTED_CARD_IS_NOT_BLANK_PARAMETER, pairedCardUuid);
            }
            else
            {
                Logger.Info("IssueServiceProvider validation failed: No blank card present");
                response.ErrorMessage = ConstantStrings.ERR5022_MESSAGE;
            }
            response.IsSuccess = false;
            return response;
        }

        // Only a failed call stops issuance here; whether Data is null or not, the outcome is just
        // logged and the method goes on to the shadow table.
        var smartcardDeviceResponse =
            _cmsService.GetSmartCardDevice(null, subjectCard.Card.SerialNumber, subjectCard.Card.ATR, false, null);

        //this step checks whether the blank card being issued already present in database
        if (!smartcardDeviceResponse.IsSuccess) // if database get API fails for unknown reason
        {
            Logger.Info("IssueServiceProvider validation failed: Blank card database check failed");
            response.IsSuccess = false;
            response.ErrorMessage = ConstantStrings.ERR5022_MESSAGE;
            return response;
        }
        // result not found in database as expected
        if (smartcardDeviceResponse.Data == null)
        {
            Logger.Info(
                "Blank card as expected is not present in database.");
        }
        else
        {
            Logger.Info(
                "Blank card IS present in main database card table.");
        }

        // This step checks whether the blank card being issued already present in database shadow db table.
        var printSdwLookupResponse = _cmsService.GetSmartCardDeviceSdw(subjectCard.Card.SerialNumber);
        // The shadow lookup uses the serial number alone, and a failed call stops issuance with
        // ERR5022.
        if (!printSdwLookupResponse.IsSuccess)
        {
            Logger.Info("IssueServiceProvider validation failed: shadow database table check failed.");
            response.IsSuccess = false;
            response.ErrorMessage = ConstantStrings.ERR5022_MESSAGE;
            return response;
        }
        if (printSdwLookupResponse.Data == null)
        {
            Logger.Info(
                "Proceeding with issuance as blank card is not printed");
            return response;
        }
        else
        {
            // A null Uuid skips the ownership test, and a Uuid equal to the request's SubjectUuid
            // passes it, so a card printed for the same subject is allowed through.
            var uuid = printSdwLookupResponse.Data.Uuid;
            // Card has already been printed for another uuid
            if (uuid != null && uuid != CentralData.CentralData.Request.SubjectUuid)
            {
                // Return error card already issued
                response.IsSuccess = false;
                // ERR5028 carries the other subject's UUID in place of its placeholder.
                response.ErrorMessage = ConstantStrings.ERR5028_MESSAGE.Replace(ConstantStrings.INSERTED_CARD_ALREADY_PRINTED_PARAMETER, uuid);
                Logger.Info("Error: Cannot proceed with issuance as blank card is already printed for uuid : " + uuid);
                return response;
            }

            // A record with a nonzero ErrorId is reported as ERR5022, and its id and message are
            // kept in the log.
            if (printSdwLookupResponse.Data.ErrorId != 0)
            {
                response.IsSuccess = false;
                response.ErrorMessage = ConstantStrings.ERR5022_MESSAGE;
                Logger.Info($"Error returned from GetSmartCardDeviceSdw: ErrorId: {printSdwLookupResponse.Data.ErrorId} Error Message: {printSdwLookupResponse.Data.ErrorMessage}");
                return response;
            }

            // FailLocalCancel and any other print status both end in success; the branch only
            // changes which line is logged.
            if (printSdwLookupResponse.Data.PrintStatus == (int) SmartcardPrintStatus.FailLocalCancel)
            {
                Logger.Info("Proceeding with issue Smartcard as inserted local cancelled Smartcard is printed for same uuid : " + uuid);
            }
            else
            {
                Logger.Info(
                    "Proceeding with issue Smartcard as inserted local cancelled Smartcard is not printed");
                return response;
            }
        }

        return response;
    }
}
