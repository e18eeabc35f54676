/*
 * Runs the Ra renewal flow. It sets up back-end CMS data, reports progress to the client, and
 * validates the request and the card information. It then hands the subject's card service and the
 * callback wrapper to the shared renew helper, which does the certificate work. HandleRequest only
 * builds a response at the very end, so any failing step surfaces to the caller as an exception.
 */
using CentralData;
using ExternalServices;
using ExternalServices.CardServices;
using ExternalServices.CMS;
using ExternalServices.Model.CmsData;
using ExternalServices.Model.Constants;
using ExternalServices.Model.Responses;
using ExternalServices.Model.Types;
using ExternalServices.PlatformServices;
using ExternalServices.Utility;
using ElbeMex.CMS.RequestValidation;
using ElbeMex.CMS.ServiceProvider;
using ElbeMex.CMS.ServiceProviderValidation;
using System.Collections.Concurrent;

namespace ElbeMex.CMS.Handlers
{
    /// <summary>
    /// Unlike SelfRenewHandler, this handler has no try/finally, so no Oberthur spring-check
    /// tidy-up runs after an Ra renewal.
    /// </summary>
    public class RaRenewHandler : BaseCmsProcessHandler
    {
        private readonly IRenewHandlerHelper _renewHandlerHelper;

        public RaRenewHandler(IBaseRequestValidator raRenewRequestValidator, IBaseServiceProvider raAndSubjectServiceProvider,
                                IBaseServiceProviderValidator raAndSubjectForCertOpsServiceProviderValidator,
                                ICardServiceProviderFactory cardServiceProviderFactory,
                                IRenewHandlerHelper renewHandlerHelper,
                                ICmsService cmsService,
                                IPlatformService platformService)
        {
            _requestValidator = raRenewRequestValidator;
            _serviceProvider = raAndSubjectServiceProvider;
            _serviceProviderValidator = raAndSubjectForCertOpsServiceProviderValidator;
            _cardServiceProviderFactory = cardServiceProviderFactory;
            _renewHandlerHelper = renewHandlerHelper;
            _cmsService = cmsService;
            _platformService = platformService;
        }

        /// <summary>
        /// Delegates to the helper so that setup runs on the CMS service the helper itself holds;
        /// the helper skips setup when that service is null.
        /// </summary>
        public override void SetupBackEndCmsData(BackEndOpType backEndOpType)
        {
            _renewHandlerHelper.SetupBackEndCmsData(backEndOpType);
        }
     
        public DataResponse<CmsProcessStatus> HandleRequest()
        {
            SetupBackEndCmsData(BackEndOpType.Normal);

            var initialProgressStatus = new CmsProcessStatus(ConstantStrings.INITIATING_SMARTCARD, StatusType.INPROGRESS, ConstantStrings.INF1001_MESSAGE);
            _callbackWrapper.ClientUpdate(initialProgressStatus);

            // validate request
            ValidateRequest();

            // at this point the device will have no enrolment status, as it's awaiting card insertion.
            const bool checkUuid = false;
            // Prompt device to insert smartcard
            GetCardInfo(checkUuid);

            // This method actually validates the card info passed from the browser, not the actual card itself...
            ValidateCards();

            // Stores false under "retryAllowed" whether or not the key already exists, because
            // both the add value and the update lambda give false.
            CmsHub.RetryStateData.AddOrUpdate("retryAllowed", false, (key, oldValue) => false);
            LogServerSideMessage = true;
            // renewal
            Handle();

            // Reached only when every earlier step returned without throwing.
            var finalProgressStatus = new CmsProcessStatus(ConstantStrings.PROCESS_DONE, StatusType.SUCCESS, ConstantStrings.INF1009_MESSAGE);
            return ResponseBuilder.GetResponse(true, finalProgressStatus);
        }

        private void Handle()
        {
            Logger.Info("\n * ********************** RA Renew - Handle - Start *********************** \n");

            var subjectCardService = _serviceProvider.GetSubjectCardService();

            // Both properties must be set before RunRenew, which uses the card service and the
            // callback wrapper throughout without null checks.
            _renewHandlerHelper.SubjectCardService = subjectCardService;
            _renewHandlerHelper.CallbackWrapper = _callbackWrapper;
            _renewHandlerHelper.RunRenew();

            Logger.Info("RA Renew - Handle completed successfully.");
        }
    }
}
