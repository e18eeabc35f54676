/*
 * Checks a smart card's user PIN for self-service by running inherited handler steps in a fixed
 * order. The steps are back-end setup, a start status sent to the client, request validation, card
 * lookup with UUID checking, card validation, and user-PIN validation against the subject's card
 * service.
 */
using ElbeMex.CMS.RequestValidation;
using ElbeMex.CMS.ServiceProvider;
using ElbeMex.CMS.ServiceProviderValidation;
using ExternalServices;
using ExternalServices.Model.Constants;
using ExternalServices.Model.Responses;
using ExternalServices.Model.Types;
using ExternalServices.PlatformServices;
using ExternalServices.Utility;

using static ElbeMex.CMS.Utility.PinUtility;

namespace ElbeMex.CMS.Handlers
{
    public class SelfServiceVerifyPinHandler : BaseCmsProcessHandler
    {
        /// <summary>
        /// Fills the protected base-class fields that the inherited steps read; the injected
        /// validators and provider decide what each step checks.
        /// </summary>
        public SelfServiceVerifyPinHandler(IBaseRequestValidator selfServiceVerifyPinRequestValidator,
                                           IBaseServiceProvider subjectServiceProvider,
                                           IBaseServiceProviderValidator selfServiceVerifyPinServiceProviderValidator,
                                           ICardServiceProviderFactory cardServiceProviderFactory,
                                           IPlatformService platformService)
        {
            _requestValidator = selfServiceVerifyPinRequestValidator;
            _serviceProvider = subjectServiceProvider;
            _serviceProviderValidator = selfServiceVerifyPinServiceProviderValidator;
            _cardServiceProviderFactory = cardServiceProviderFactory;
            _platformService = platformService;
        }

        /// <summary>
        /// This method makes no checks of its own. A failure has to come from the called steps, and
        /// if every step returns, the method gives back a success response.
        /// </summary>
        public DataResponse<CmsProcessStatus> HandleRequest()
        {
            SetupBackEndCmsData(BackEndOpType.Normal);

            var initStatus = new CmsProcessStatus(ConstantStrings.VERIFY_SMARTCARDPIN, StatusType.INPROGRESS, ConstantStrings.PROCESS_START);
            _callbackWrapper.ClientUpdate(initStatus);

            Logger.Info("Calling validateRequest.");
            ValidateRequest();

            Logger.Info("Calling GetCardInfo.");
            // The flag is passed to GetCardInfo as checkUuid and is always true in this handler.
            bool checkUuid = true;

            GetCardInfo(checkUuid);

            Logger.Info("Calling ValidateCards.");
            ValidateCards();

            Logger.Info("Calling ValidateUserPin.");
            ValidateUserPin(_serviceProvider.GetSubjectCardService());

            var res = new CmsProcessStatus(ConstantStrings.VERIFY_SMARTCARDPIN, StatusType.SUCCESS, ConstantStrings.INF1009_MESSAGE);
            return ResponseBuilder.GetResponse(true, res);
        }
    }
}
