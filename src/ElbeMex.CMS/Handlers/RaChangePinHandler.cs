/*
 * Changes the user PIN of a subject card for an RA operator. HandleRequest runs the base-class
 * steps in a fixed order: back-end setup for ChangePin, an in-progress client update, request
 * validation, card lookup and card validation. It then has the change-PIN helper verify the
 * current PIN and set the new one on the subject card. The helper throws on any failed card call,
 * so the success status is returned only after the new PIN is set.
 */
using NLog;
using ExternalServices;
using ExternalServices.CMS;
using ExternalServices.Model.Constants;
using ExternalServices.Model.Exceptions;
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
    public class RaChangePinHandler : BaseCmsProcessHandler
    {  
        private readonly IChangePinHandlerHelper _changePinHandlerHelper;

        public RaChangePinHandler(IBaseRequestValidator raChangePinRequestValidator, IBaseServiceProvider raAndSubjectServiceProvider, 
            IBaseServiceProviderValidator raAndSubjectServiceProviderValidator, ICardServiceProviderFactory cardServiceProviderFactory, 
            ICmsService cmsService, IChangePinHandlerHelper changePinHandlerHelper, IPlatformService platformService)
        {
            _requestValidator = raChangePinRequestValidator;
            _serviceProvider = raAndSubjectServiceProvider;
            _serviceProviderValidator = raAndSubjectServiceProviderValidator;
            _cardServiceProviderFactory = cardServiceProviderFactory;
            _cmsService = cmsService;
            _changePinHandlerHelper = changePinHandlerHelper;
            _platformService = platformService;
        }

        public DataResponse<CmsProcessStatus> HandleRequest()
        {
            SetupBackEndCmsData(BackEndOpType.ChangePin);
            var cmsProcessStatus = new CmsProcessStatus(ConstantStrings.CHANGE_SMARTCARDPIN, StatusType.INPROGRESS, ConstantStrings.PROCESS_START);
            _callbackWrapper.ClientUpdate(cmsProcessStatus);
            ValidateRequest();
            GetCardInfo(false);
            ValidateCards();

            // Switched on only after card validation, so it applies to the PIN steps that follow.
            LogServerSideMessage = true;

            var subjectCardService = _serviceProvider.GetSubjectCardService();
            // Validation must come first: it is the only step that reports a locked card or a
            // wrong PIN with its retry count, while ChangeUserPin reports any failure with one
            // generic message.
            _changePinHandlerHelper.ValidateUserPin(subjectCardService);
            _changePinHandlerHelper.ChangeUserPin(subjectCardService);

            var cmsProcessStatusDone = new CmsProcessStatus(ConstantStrings.CHANGE_SMARTCARDPIN, StatusType.SUCCESS, ConstantStrings.INF1009_MESSAGE);
            return ResponseBuilder.GetResponse(true, cmsProcessStatusDone);
        }
    }
}
