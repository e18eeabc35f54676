/*
 * Runs the self-service renewal with the same sequence as the Ra handler: CMS setup, a progress
 * update, request and card validation, then the shared renew helper. The whole sequence is wrapped
 * in try/finally. The finally block turns the broken spring check back on through the platform
 * service when the subject card is Oberthur, unless the failure carried the ERR5036 message.
 * Exceptions are rethrown after that flag is recorded, so the caller still sees the failure, and a
 * response is returned only on success.
 */
using System;
using CentralData;
using ExternalServices;
using ExternalServices.CardServices;
using ExternalServices.CMS;
using ExternalServices.Model.CmsData;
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
using System.Collections.Concurrent;

namespace ElbeMex.CMS.Handlers
{
    public class SelfRenewHandler : BaseCmsProcessHandler
    {
        private readonly IRenewHandlerHelper _renewHandlerHelper;
        private CardService _subjectCardService;

        public SelfRenewHandler(
            IBaseRequestValidator selfRenewRequestValidator,
            IBaseServiceProvider subjectServiceProvider,
            IBaseServiceProviderValidator selfRenewServiceProviderValidator,
            ICardServiceProviderFactory cardServiceProviderFactory,
            IRenewHandlerHelper renewHandlerHelper,
            IPlatformService platformService,
            ICmsService cmsService)
        {
            _requestValidator = selfRenewRequestValidator;
            _serviceProvider = subjectServiceProvider;
            _serviceProviderValidator = selfRenewServiceProviderValidator;
            _cardServiceProviderFactory = cardServiceProviderFactory;
            _renewHandlerHelper = renewHandlerHelper;
            _platformService = platformService;
            _cmsService = cmsService;
        }

        public override void SetupBackEndCmsData(BackEndOpType backEndOpType)
        {
            _renewHandlerHelper.SetupBackEndCmsData(backEndOpType);
        }

        public DataResponse<CmsProcessStatus> HandleRequest()
        {
            DataResponse<CmsProcessStatus> response = null;
            // Defaults to true, so the finally block restores the check on success and on every
            // failure except ERR5036.
            bool restoreSpringCheck = true;

            try
            {
                // To initialise CMS related items in SessionData
                SetupBackEndCmsData(BackEndOpType.Normal);

                var initialProgressStatus = new CmsProcessStatus(ConstantStrings.INITIATING_SMARTCARD, StatusType.INPROGRESS, ConstantStrings.INF1001_MESSAGE);
                _callbackWrapper.ClientUpdate(initialProgressStatus);

                // validate request
                ValidateRequest();

                // at this point the device will have no enrolment status, as it's awaiting card insertion.
                var checkUuid = false;
                // Prompt device to insert smartcard
                GetCardInfo(checkUuid);

                // This method actually validates the card info passed from the browser, not the actual card itself...
                ValidateCards();

                // Stores false under "retryAllowed" whether or not the key already exists, before
                // any renewal work begins.
                CmsHub.RetryStateData.AddOrUpdate("retryAllowed", false, (key, oldValue) => false);
                LogServerSideMessage = true;
                // renewal
                Handle();

                var finalProgressStatus = new CmsProcessStatus(ConstantStrings.PROCESS_DONE, StatusType.SUCCESS, ConstantStrings.INF1009_MESSAGE);
                response = ResponseBuilder.GetResponse(true, finalProgressStatus);
            }
            catch (CmsProcessException ex)
            {
                // When the failure is the ERR5036 case, the broken spring check must not be turned back on,
                // otherwise the process loops.
                if (ex.CmsProcessStatus?.Message == ConstantStrings.ERR5036_MESSAGE)
                    restoreSpringCheck = false;

                // Rethrown, so the caller still receives the failure after the finally block runs.
                throw ex;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // Runs on success and on failure alike. The null-conditional covers a missing
                // subject card service, and in that case no tidy-up happens.
                if (_serviceProvider.GetSubjectCardService()?.Card.Type == CardType.Oberthur)
                {
                    Logger.Info("Subject card is an Oberthur card, so need to tidy up.");
                    if (restoreSpringCheck)
                    {
                        Logger.Info("Turning broken spring check back on.");
                        _platformService.SetIASpringCheck(true);
                    }              
                }
            }

            // Reached only on success, because every catch rethrows.
            return response;
        }

        private void Handle()
        {
            Logger.Info("\n * ********************** Self Renew - Handle - Start *********************** \n");

            _subjectCardService = _serviceProvider.GetSubjectCardService();

            // Both properties must be set before RunRenew, which reads them throughout.
            _renewHandlerHelper.SubjectCardService = _subjectCardService;
            _renewHandlerHelper.CallbackWrapper = _callbackWrapper;
            _renewHandlerHelper.RunRenew();

            Logger.Info("Self Renew - Handle completed successfully.");
        }
    }
}
