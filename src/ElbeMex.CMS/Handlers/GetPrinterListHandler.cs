/*
 * Lists the available printers for the UI: it creates a printer provider from the factory on each
 * call, pushes the provider's printer names to the client through the callback wrapper and returns
 * a success status.
 */
using ElbeMex.CMS.ServiceProvider;
using ExternalServices.Model.CmsData;
using ExternalServices.Model.Constants;
using ExternalServices.Model.Responses;
using ExternalServices.Model.Types;
using ExternalServices.PlatformServices;
using ExternalServices.Utility;
using System.Collections.Generic;
using ExternalServices;

namespace ElbeMex.CMS.Handlers
{
    public class GetPrinterListHandler : BaseCmsProcessHandler
    {
        private IPrinterServiceProviderFactory _printerServiceProviderFactory;

        public GetPrinterListHandler(IPrinterServiceProviderFactory printerServiceProviderFactory, IPlatformService platformService)
        {
            _printerServiceProviderFactory = printerServiceProviderFactory;
            _platformService = platformService;
        }

        public DataResponse<CmsProcessStatus> HandleRequest()
        {
            Logger.Info("\n * ********************** Get Printer List Start *********************** \n");

            // The list reaches the client only through PrinterListUpdate; the returned response
            // carries a general done status, not the printers.
            List<string> printersList = _printerServiceProviderFactory.CreatePrinterServiceProvider().GetListOfPrinters();
            _callbackWrapper.PrinterListUpdate(printersList);

            Logger.Info("\n * ********************** Get Printer List Ended *********************** \n");

            CmsProcessStatus status = new CmsProcessStatus(ConstantStrings.PROCESS_DONE, StatusType.SUCCESS, ConstantStrings.INF1009_MESSAGE);
            return ResponseBuilder.GetResponse(true, status);
        }
    }
}
