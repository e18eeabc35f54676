/*
 * Feeds a smart card into the printer chosen by the printing helper. HandleRequest gets the
 * printer name, sends an in-progress status to the client, gets a printer service for that name
 * and asks the helper to feed the card. It then returns a success status.
 */
using ExternalServices.Model.Constants;
using ExternalServices.Model.Responses;
using ExternalServices.Model.Types;
using ExternalServices.PlatformServices;
using ExternalServices.PrinterServices;
using ExternalServices.Utility;

namespace ElbeMex.CMS.Handlers
{
    public class FeedSmartcardHandler : BaseCmsProcessHandler
    {
        private IPrintingHandlerHelper _printingHandlerHelper;

        public FeedSmartcardHandler(IPrintingHandlerHelper printingHandlerHelper, IPlatformService platformService)
        {
            _printingHandlerHelper = printingHandlerHelper;
            // _platformService and _callbackWrapper are base-class fields; _callbackWrapper is not
            // assigned in this constructor, yet HandleRequest uses it.
            _platformService = platformService;
        }

        public DataResponse<CmsProcessStatus> HandleRequest()
        {
            string printerName = _printingHandlerHelper.GetPrinterName();
            var cmsProcessStatus = new CmsProcessStatus(ConstantStrings.INITIATING_SMARTCARD, StatusType.INPROGRESS, ConstantStrings.INF1017_MESSAGE);
            _callbackWrapper.ClientUpdate(cmsProcessStatus);
            PrinterService printerService = _printingHandlerHelper.GetPrinterService(printerName);

            Logger.Info("Smartcard inserting into printer : " + printerName);

            _printingHandlerHelper.FeedCardToPrinter(printerService);
            var message = ConstantStrings.INF1011_MESSAGE;

            // Success is reported under the PROCESS_DONE step, not the INITIATING_SMARTCARD step
            // used for the progress update.
            var cmsProcessStatusComplete = new CmsProcessStatus(ConstantStrings.PROCESS_DONE, StatusType.SUCCESS, message);
            return ResponseBuilder.GetResponse(true, cmsProcessStatusComplete);
        }
    }
}
