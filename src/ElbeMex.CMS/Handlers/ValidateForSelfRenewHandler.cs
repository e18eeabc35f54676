using CentralData;
using ExternalServices;
using ExternalServices.CardServices;
using ExternalServices.CMS;
using ExternalServices.Model.Constants;
using ExternalServices.Model.Responses;
using ExternalServices.Model.Types;
using ExternalServices.PlatformServices;
using ExternalServices.Utility;
using ElbeMex.CMS.RequestValidation;
using ElbeMex.CMS.ServiceProvider;
using ElbeMex.CMS.ServiceProviderValidation;
using ElbeMex.CMS.Utility;

namespace ElbeMex.CMS.Handlers
{
    /// <summary>
    /// This class is used to validate for Subject Self Renew only
    /// Validate method in this class is for internal use only.
    /// Validate method is  called when the lifecycle and the card status is OK for self renew
    /// </summary>
    public class ValidateForSelfRenewHandler : BaseCmsProcessHandler
    {
        public ValidateForSelfRenewHandler(IBaseRequestValidator selfRenewRequestValidator, IBaseServiceProvider subjectServiceProvider,
            IBaseServiceProviderValidator subjectServiceProviderValidator, ICardServiceProviderFactory cardServiceProviderFactory,
            ICmsService cmsService, IPlatformService platformService)
        {
            _requestValidator = selfRenewRequestValidator;
            _serviceProvider = subjectServiceProvider;
            _serviceProviderValidator = subjectServiceProviderValidator;
            _cardServiceProviderFactory = cardServiceProviderFactory;
            _cmsService = cmsService;
            _platformService = platformService;
        }

        /// <summary>
        /// Runs the same steps as SelfRenewHandler up to ValidateCards, then checks only the PIN.
        /// It does not change retryAllowed or restore the spring check, and it uses the base CMS
        /// setup rather than the renew helper's.
        /// </summary>
        public DataResponse<CmsProcessStatus> HandleRequest()
        {
            SetupBackEndCmsData(BackEndOpType.Normal);

            var initialProgressStatus = new CmsProcessStatus(ConstantStrings.INITIATING_SMARTCARD, StatusType.INPROGRESS, ConstantStrings.INF1014_MESSAGE);
            _callbackWrapper.ClientUpdate(initialProgressStatus);

            ValidateRequest();

            // at this point the device will have no enrolment status, as it's awaiting card insertion.
            const bool checkUuid = false;
            // Prompt device to insert smartcard
            GetCardInfo(checkUuid);

            // This method actually validates the card info passed from the browser, not the actual card itself...
            ValidateCards();

            Logger.Info("Calling ValidateUserPin.");
            // Any failure here propagates, so a response is returned only when the PIN is correct.
            PinUtility.ValidateUserPin(_serviceProvider.GetSubjectCardService());                

            var finalProgressStatus = new CmsProcessStatus(ConstantStrings.PROCESS_DONE, StatusType.SUCCESS, ConstantStrings.INF1011_MESSAGE);
            return ResponseBuilder.GetResponse(true, finalProgressStatus);
        }
    }
}
