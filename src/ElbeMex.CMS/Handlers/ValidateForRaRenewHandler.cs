/*
 * Checks, ahead of an RA renewal, that the request, the cards and the subject card's user PIN are
 * valid. HandleRequest sets up back-end data as an issuance operation and sends a scanning
 * progress update. It then validates the request, loads and validates the cards, and checks the
 * user PIN through PinUtility. A success status is returned only if none of these steps throw.
 */
using ExternalServices;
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
    public class ValidateForRaRenewHandler : BaseCmsProcessHandler
    {
        public ValidateForRaRenewHandler(IBaseRequestValidator raRenewRequestValidator, IBaseServiceProvider raAndSubjectServiceProvider,
            IBaseServiceProviderValidator raAndSubjectForCertOpsServiceProviderValidator, ICardServiceProviderFactory cardServiceProviderFactory,
            ICmsService cmsService, IPlatformService platformService)
        {
            _requestValidator = raRenewRequestValidator;
            _serviceProvider = raAndSubjectServiceProvider;
            _serviceProviderValidator = raAndSubjectForCertOpsServiceProviderValidator;
            _cardServiceProviderFactory = cardServiceProviderFactory;
            _cmsService = cmsService;
            _platformService = platformService;
        }

        public DataResponse<CmsProcessStatus> HandleRequest()
        {
            SetupBackEndCmsData(BackEndOpType.IssuanceCard);
            var cmsProcessStatus = new CmsProcessStatus(ConstantStrings.INITIATING_SMARTCARD, StatusType.INPROGRESS, ConstantStrings.INF1014_MESSAGE);
            _callbackWrapper.ClientUpdate(cmsProcessStatus);
            ValidateRequest();
            GetCardInfo(false);
            ValidateCards();
            Logger.Info("Calling ValidateUserPin.");
            // The PIN check goes through PinUtility instead of the change-PIN helper.
            // LogServerSideMessage is left untouched here, unlike in the handlers that change
            // PINs.
            PinUtility.ValidateUserPin(_serviceProvider.GetSubjectCardService());
            var processStatus = new CmsProcessStatus(ConstantStrings.PROCESS_DONE, StatusType.SUCCESS, ConstantStrings.INF1011_MESSAGE);
            return ResponseBuilder.GetResponse(true, processStatus);
        }
    }
}
