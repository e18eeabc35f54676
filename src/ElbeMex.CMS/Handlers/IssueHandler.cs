/*
 * Issues a card as one fixed sequence. It first sets up the back-end data for card issuance. It
 * then validates the request, reads the cards with a UUID check and validates the RA and blank
 * cards, and sends progress updates to the client between steps. Next it blocks retries, switches
 * on remote logging, and gives the blank card to the issuance helper. A validation failure throws
 * out of HandleRequest before any issuance starts. The success response is returned only when
 * every step completes.
 */
using CrossCutter;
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

namespace ElbeMex.CMS.Handlers
{
    public class IssueHandler : BaseCmsProcessHandler
    {
        private readonly IIssuanceHandlerHelper _issuanceHandlerHelper;

        /// <summary>
        /// Fills the base-class fields; the callback wrapper must still be attached separately.
        /// </summary>
        public IssueHandler(
            IBaseRequestValidator issueRequestValidator,
            IBaseServiceProvider raAndBlankServiceProvider, 
            IBaseServiceProviderValidator raAndBlankServiceProviderValidator,  
            ICardServiceProviderFactory cardServiceProviderFactory,
            IIssuanceHandlerHelper issuanceHandlerHelper,
            IPlatformService platformService,
            ICmsService cmsService
            )
        {
            _requestValidator = issueRequestValidator;
            _serviceProvider = raAndBlankServiceProvider;
            _serviceProviderValidator = raAndBlankServiceProviderValidator; 
            _cardServiceProviderFactory = cardServiceProviderFactory;
            _issuanceHandlerHelper = issuanceHandlerHelper;
            _platformService = platformService;
            _cmsService = cmsService;
        }

        /// <summary>
        /// Sends the setup to the issuance helper rather than to the CMS service directly.
        /// </summary>
        public override void SetupBackEndCmsData (BackEndOpType backEndOpType)
        {
            _issuanceHandlerHelper.SetupBackEndCmsData(backEndOpType);
        }

        public DataResponse<CmsProcessStatus> HandleRequest()
        {
            SetupBackEndCmsData(BackEndOpType.IssuanceCard);
            var initialisingStatus = new CmsProcessStatus(
                ConstantStrings.INITIATING_SMARTCARD, StatusType.INPROGRESS,
                ConstantStrings.INF1001_MESSAGE);
            _callbackWrapper.ClientUpdate(initialisingStatus);
            ValidateRequest();

            var checkUuid = true;
            GetCardInfo(checkUuid);
            var scanningStatus = new CmsProcessStatus(
                ConstantStrings.INITIATING_SMARTCARD, StatusType.INPROGRESS,
                ConstantStrings.INF1014_MESSAGE);
            _callbackWrapper.ClientUpdate(scanningStatus);
            ValidateCards();

            // Stored as false whether or not the key already exists, so no retry is offered once
            // issuance has started.
            CmsHub.RetryStateData.AddOrUpdate("retryAllowed", false, (key, oldValue) => false);

            // Only want to log to server side if the card gets as far as being personalised.
            LogServerSideMessage = true;

            IssueCard();

            var status = new CmsProcessStatus(
                ConstantStrings.PROCESS_DONE,
                StatusType.SUCCESS,
                ConstantStrings.INF1009_MESSAGE);
            return ResponseBuilder.GetResponse(true, status);
        }

        private void IssueCard()
        {
            Logger.Info("\n * ********************** Issuance - Initialising Smartcard Stage Start *********************** \n");

            var raAndBlankServiceProvider = _serviceProvider;
            // The provider's subject card is the blank card that will be issued.
            _issuanceHandlerHelper.BlankCardService = raAndBlankServiceProvider.GetSubjectCardService();

            _issuanceHandlerHelper.CallbackWrapper = _callbackWrapper;
            _issuanceHandlerHelper.CardLayout = ConstantStrings.CAREID;

            // False means issue only, with no printing.
            _issuanceHandlerHelper.RunIssuance(false);
        }
    }
}
