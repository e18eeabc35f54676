/*
 * Issues a blank smartcard and prints it, using two calls on the same handler instance.
 * SetupForRequest does back-end setup, validates the request, resolves the card layout, writes the
 * request's image to a file, resolves the printer and feeds the card in. HandleRequest then reads
 * and validates the cards, turns off retries, runs issuance, and prints and ejects the card. The
 * layout, image path, printer name and printer service are kept in fields between the calls, so
 * SetupForRequest must finish first.
 */
using ExternalServices;
using ExternalServices.CardServices;
using ExternalServices.CMS;
using ExternalServices.Model.Constants;
using ExternalServices.Model.Device;
using ExternalServices.Model.Responses;
using ExternalServices.Model.Types;
using ExternalServices.PlatformServices;
using ExternalServices.PrinterServices;
using ExternalServices.Utility;
using Microsoft.AspNet.SignalR;
using ElbeMex.CMS.RequestValidation;
using ElbeMex.CMS.ServiceProvider;
using ElbeMex.CMS.ServiceProviderValidation;
using ElbeMex.CMS.Utility;
using NLog;
using System;

namespace ElbeMex.CMS.Handlers
{
    public class IssueAndPrintHandler : BaseCmsProcessHandler
    {
        private readonly IPrintingHandlerHelper _printingHandlerHelper;
        private readonly IIssuanceHandlerHelper _issuanceHandlerHelper;
        /// <summary>
        /// Set during SetupForRequest and read by HandleRequest and EjectCardFromPrinter; it stays
        /// null until GetPrinterService has run.
        /// </summary>
        private PrinterService _printerService;
        private CardLayoutDetails _cardLayoutDetails;
        private string _imagePath;
        private string _printerName;

        private readonly IDependencyResolver resolver = GlobalHost.DependencyResolver;

        public IssueAndPrintHandler(
            IBaseRequestValidator issueAndPrintRequestValidator,
                IBaseServiceProvider raAndBlankServiceProvider,
                IBaseServiceProviderValidator raAndBlankServiceProviderValidator,
                ICardServiceProviderFactory cardServiceProviderFactory,
                IPrintingHandlerHelper printingHandlerHelper,
                IIssuanceHandlerHelper issuanceHandlerHelper,
                IPlatformService platformService,
                ICmsService cmsService)
        {
            _requestValidator = issueAndPrintRequestValidator;
            _serviceProvider = raAndBlankServiceProvider;
            _serviceProviderValidator = raAndBlankServiceProviderValidator;
            _cardServiceProviderFactory = cardServiceProviderFactory;
            _printingHandlerHelper = printingHandlerHelper;
            _issuanceHandlerHelper = issuanceHandlerHelper;
            _platformService = platformService;
            _cmsService = cmsService;
        }

        /// <summary>
        /// Overrides the base version so that back-end CMS setup is done by the issuance helper,
        /// the same object that later runs issuance.
        /// </summary>
        public override void SetupBackEndCmsData(BackEndOpType backEndOpType)
        {
            _issuanceHandlerHelper.SetupBackEndCmsData(backEndOpType);
        }

        public void SetupForRequest()
        {
            SetupBackEndCmsData(BackEndOpType.Normal);

            CmsProcessStatus cmsProcessStatus =
                new CmsProcessStatus(ConstantStrings.INITIATING_SMARTCARD,
                                StatusType.INPROGRESS,
                                ConstantStrings.INF1001_MESSAGE);
            _callbackWrapper.ClientUpdate(cmsProcessStatus);

            ValidateRequest();
            // Order matters here: ProcessImage needs the layout details found first, and
            // GetPrinterService needs the name read by GetPrinterName.
            GetCardLayoutDetails();
            ProcessImage();
            GetPrinterName();
            GetPrinterService();

            // let the client know we're about to feed card to the printer
            CmsProcessStatus feedCardCmsProcessStatus =
                new CmsProcessStatus(ConstantStrings.INITIATING_SMARTCARD,
                                StatusType.INPROGRESS,
                                ConstantStrings.INF1017_MESSAGE);
            _callbackWrapper.ClientUpdate(feedCardCmsProcessStatus);

            // Feed card
            FeedCardToPrinter();
        }

        public DataResponse<CmsProcessStatus> HandleRequest()
        {
            bool getCert = true;
            // Relies on the fields filled by SetupForRequest. Card info is read here, with the
            // certificate flag set, after the card has already been fed to the printer.
            GetCardInfo(getCert);

            // client updates
            CmsProcessStatus cmsProcessStatus =
                new CmsProcessStatus(ConstantStrings.INITIATING_SMARTCARD,
                                StatusType.INPROGRESS,
                                ConstantStrings.INF1014_MESSAGE);
            _callbackWrapper.ClientUpdate(cmsProcessStatus);

            // Once the cards pass validation, the retryAllowed entry in CmsHub.RetryStateData is
            // added or overwritten with false before issuance starts.
            ValidateCards();

            // Make sure retries for card are disabled now
            CmsHub.RetryStateData.AddOrUpdate("retryAllowed", false, (key, oldValue) => false);

            // issue card
            LogServerSideMessage = true;
            // LogServerSideMessage, switched on just above, stays on for the rest of the request,
            // including printing.
            IssueCard();

            CmsProcessStatus sendingToPrinterCmsProcessStatus =
                new CmsProcessStatus(ConstantStrings.SENT_TO_PRINTER,
                                StatusType.INPROGRESS,
                                ConstantStrings.INF1013_MESSAGE);
            _callbackWrapper.ClientUpdate(sendingToPrinterCmsProcessStatus);
                        
            // Uses the image path, layout and printer service stored by SetupForRequest. A print
            // failure throws a CmsProcessException under the FINALISING_CERTIFICATES stage, after
            // the card has already been issued.
            PrintAndEjectCard();           

            Logger.Info("IssueAndPrintSmartcard now ending.");

            CmsProcessStatus successCmsProcessStatus =
                new CmsProcessStatus(ConstantStrings.PROCESS_DONE,
                                StatusType.SUCCESS,
                                ConstantStrings.INF1009_MESSAGE);

            return ResponseBuilder.GetResponse(true, successCmsProcessStatus);
        }

        /// <summary>
        /// Uses the stored printer service. If SetupForRequest stopped before GetPrinterService,
        /// that field is null, and the resulting exception is caught and logged like any other
        /// error.
        /// </summary>
        public void EjectCardFromPrinter()
        {
            try
            {
                _printingHandlerHelper.EjectCardFromPrinter(_printerService);
            }
            catch (Exception ex)
            {
                Logger.Error("Exception whilst attempting to eject card from printer. Error message: " + ex.Message);
                // don't throw here as this is to prevent the finally from affecting the returned status of the IssueSmartcard method
            }
        }

        private void IssueCard()
        {
            Logger.Info("\n * ********************** IssueAndPrint - Initialising Smartcard Stage Start *********************** \n");

            // The subject card service from this handler's provider is handed to the issuance
            // helper as the blank card service.
            var blankCardService = _serviceProvider.GetSubjectCardService();

            // instantiate issuanceHelper with all required data
            _issuanceHandlerHelper.BlankCardService = blankCardService;
            _issuanceHandlerHelper.CallbackWrapper = _callbackWrapper;
            _issuanceHandlerHelper.CardLayout = CentralData.CentralData.Request.CardLayout;
            // RunIssuance runs on the same helper instance that did the back-end setup in
            // SetupBackEndCmsData.
            _issuanceHandlerHelper.RunIssuance(true);
        }

        /// <summary>
        /// Each of these private steps stores the helper's result in a field for later stages. Any
        /// failure in the helper surfaces as a CmsProcessException and stops SetupForRequest.
        /// </summary>
        private void GetCardLayoutDetails()
        {
            _cardLayoutDetails = _printingHandlerHelper.GetCardLayoutDetails(CentralData.CentralData.Request.CardLayout);
        }

        private void ProcessImage()
        {
            // Stores the path of the file written from the request's image string;
            // PrintAndEjectCard later passes this path to the printer.
            _imagePath = _printingHandlerHelper.ProcessImage(CentralData.CentralData.Request.ImageString, _cardLayoutDetails);
        }

        private void GetPrinterName()
        {
            _printerName = _printingHandlerHelper.GetPrinterName();
        }

        private void GetPrinterService()
        {
            _printerService = _printingHandlerHelper.GetPrinterService(_printerName);
        }

        private void FeedCardToPrinter()
        {
            Logger.Info("Smartcard inserting into printer : " + _printerName);
            _printingHandlerHelper.FeedCardToPrinter(_printerService);
        }

        private void PrintAndEjectCard()
        {
            Logger.Info("About to print card");
            _printingHandlerHelper.PrintAndEjectCard(_printerService, 
                _imagePath,
                CentralData.CentralData.Request.PreferredName,
                CentralData.CentralData.Request.SubjectUuid,
                _cardLayoutDetails);
        }
    }
}
