/*
 * Prints a card and records it as printed, using only the request data in
 * CentralData.CentralData.Request. HandleRequest validates the request, then resolves the card
 * layout, the processed image path, the printer name and the printer service in that order. Each
 * of these steps stores a field that the next step reads. After that it prints and ejects the
 * card, then writes the printed status to the database. Every printing detail is handed to
 * IPrintingHandlerHelper.
 */
using System;
using CentralData;
using ExternalServices.CMS;
using ExternalServices.Model.CmsData;
using ExternalServices.Model.Constants;
using ExternalServices.Model.Exceptions;
using ExternalServices.Model.Responses;
using ExternalServices.Model.Types;
using ExternalServices.PlatformServices;
using ExternalServices.PrinterServices;
using ExternalServices.Utility;
using ElbeMex.CMS.RequestValidation;
using CardLayoutDetails = ExternalServices.Model.Device.CardLayoutDetails;

namespace ElbeMex.CMS.Handlers
{
    public class PrintOnlyHandler : BaseCmsProcessHandler
    {
        private readonly IPrintingHandlerHelper _printingHandlerHelper;
        /// <summary>
        /// Stays null until GetPrinterService runs; EjectCardFromPrinter passes whatever value it
        /// holds to the helper.
        /// </summary>
        private PrinterService _printerService;
        private CardLayoutDetails _cardLayoutDetails;
        private string _imagePath;
        private string _printerName;

        public PrintOnlyHandler(IBaseRequestValidator printOnlyRequestValidator, ICmsService cmsService, IPrintingHandlerHelper printingHandlerHelper, IPlatformService platformService)
        {
            _requestValidator = printOnlyRequestValidator;
            _cmsService = cmsService;
            _printingHandlerHelper = printingHandlerHelper;
            _platformService = platformService;
        }

        public DataResponse<CmsProcessStatus> HandleRequest()
        {
            SetupBackEndCmsData(BackEndOpType.Normal);

            var status = new CmsProcessStatus(ConstantStrings.INITIATING_SMARTCARD, StatusType.INPROGRESS, ConstantStrings.INF1001_MESSAGE);
            _callbackWrapper.ClientUpdate(status);

            ValidateRequest();

            status = new CmsProcessStatus(ConstantStrings.INITIATING_SMARTCARD, StatusType.INPROGRESS, ConstantStrings.INF1014_MESSAGE);
            _callbackWrapper.ClientUpdate(status);

            // The order matters: ProcessImage needs the layout, and GetPrinterService needs the
            // name that GetPrinterName fetched.
            GetCardLayoutDetails();
            ProcessImage();
            GetPrinterName();
            GetPrinterService();

            LogServerSideMessage = true;

            // If printing throws, UpdatePrintStatus is never reached, so the print status is
            // written only after the helper returns normally.
            PrintAndEjectCard();
            UpdatePrintStatus();

            Logger.Info($"PrintIssuedSmartcard now ending.");

            var result = new CmsProcessStatus(ConstantStrings.PROCESS_DONE, StatusType.SUCCESS, ConstantStrings.INF1009_MESSAGE);
            return ResponseBuilder.GetResponse(true, result);
        }

        /// <summary>
        /// Any exception from the helper is logged and swallowed, so an eject attempt never stops
        /// the caller.
        /// </summary>
        public void EjectCardFromPrinter()
        {
            try
            {
                _printingHandlerHelper.EjectCardFromPrinter(_printerService);
            }
            catch (Exception e)
            {
                Logger.Error($"Exception whilst attempting to eject card from printer. Error message: {e.Message}");
            }
        }

        private void UpdatePrintStatus()
        {
            // Marks the request's serial number, UUID and layout as printed; a failed or null
            // response throws ERR5022 even though the card has already been printed.
            var cardStatus = new CardStatus()
            {
                Uuid = CentralData.CentralData.Request.SubjectUuid,
                SerialNo = CentralData.CentralData.Request.SubjectCardSerialNo,
                CardLayout = CentralData.CentralData.Request.CardLayout,
                PrintStatus = Constants.PRINTED_STATUS
            };

            var updateStatusResponse = _cmsService.UpdateSmartCardDeviceStatus(cardStatus);

            if (!(updateStatusResponse?.IsSuccess ?? false))
            {
                throw new CmsProcessException(new CmsProcessStatus(ConstantStrings.INITIATING_SMARTCARD,
                    StatusType.ERROR, ConstantStrings.ERR5022_MESSAGE));
            }
        }

        private void GetCardLayoutDetails()
        {
            _cardLayoutDetails = _printingHandlerHelper.GetCardLayoutDetails(CentralData.CentralData.Request.CardLayout);
        }

        private void ProcessImage()
        {
            _imagePath = _printingHandlerHelper.ProcessImage(CentralData.CentralData.Request.ImageString, _cardLayoutDetails);
        }

        private void GetPrinterName()
        {
            _printerName = _printingHandlerHelper.GetPrinterName();
        }

        public void GetPrinterService()
        {
            _printerService = _printingHandlerHelper.GetPrinterService(_printerName);
        }

        private void PrintAndEjectCard()
        {
            Logger.Info($"About to print card");

            var status = new CmsProcessStatus(ConstantStrings.SENT_TO_PRINTER, StatusType.INPROGRESS, ConstantStrings.INF1013_MESSAGE);
            _callbackWrapper.ClientUpdate(status);

            _printingHandlerHelper.PrintAndEjectCard(_printerService, _imagePath, CentralData.CentralData.Request.PreferredName,
                    CentralData.CentralData.Request.SubjectUuid, _cardLayoutDetails);
        }
    }
}
