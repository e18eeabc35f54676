/*
 * Ejects the card currently held by the configured printer and reports the request as done.
 * HandleRequest reads the printer name and resolves a PrinterService for it. It passes that
 * service to the printing helper's eject call, then wraps a PROCESS_DONE/SUCCESS status in the
 * response.
 */
using ExternalServices;
using ExternalServices.CardServices;
using ExternalServices.Model.Constants;
using ExternalServices.Model.Responses;
using ExternalServices.Model.Types;
using ExternalServices.PlatformServices;
using ExternalServices.Utility;
using Microsoft.AspNet.SignalR;
using ElbeMex.CMS.RequestValidation;
using ElbeMex.CMS.ServiceProvider;
using ElbeMex.CMS.ServiceProviderValidation;
using NLog;

namespace ElbeMex.CMS.Handlers
{
    public class EjectCardHandler : BaseCmsProcessHandler
    {
        private IPrintingHandlerHelper _printingHandlerHelper;      

        public EjectCardHandler(IPrintingHandlerHelper printingHandlerHelper, IPlatformService platformService)
        {
            _printingHandlerHelper = printingHandlerHelper;
            _platformService = platformService;
        }

        public DataResponse<CmsProcessStatus> HandleRequest()
        {
            var printerName = _printingHandlerHelper.GetPrinterName();
            var printerService = _printingHandlerHelper.GetPrinterService(printerName);
            // With PrintingHandlerHelper behind the interface, a failed eject is only logged, so
            // success is still returned. Only a missing printer name or printer service ends the
            // request, with a CmsProcessException.
            _printingHandlerHelper.EjectCardFromPrinter(printerService);

            Logger.Info("PrintIssuedSmartcard now ending.");

            CmsProcessStatus successCmsProcessStatus =
               new CmsProcessStatus(ConstantStrings.PROCESS_DONE,
                               StatusType.SUCCESS,
                               ConstantStrings.INF1009_MESSAGE);

            return ResponseBuilder.GetResponse(true, successCmsProcessStatus);
        }
    }
}
