/*
 * Records the printer chosen in the UI and reports whether it is ready, returning a message string
 * rather than a response object. A null or empty name returns ERR5014 without storing anything.
 * Otherwise the name goes into the shared CmsHub.PrinterStateData, and the printer's status is
 * checked through a newly created provider.
 */
using ExternalServices;
using ExternalServices.Model.Constants;
using ExternalServices.Model.Responses;
using ExternalServices.PlatformServices;
using ExternalServices.PrinterServices;
using System.Linq;

namespace ElbeMex.CMS.Handlers
{
    public class SetPrinterDetailsHandler : BaseCmsProcessHandler
    {
        private readonly IPrinterServiceProviderFactory _printerServiceProviderFactory;

        public SetPrinterDetailsHandler(IPrinterServiceProviderFactory printerServiceProviderFactory, IPlatformService platformService)
        {
            _printerServiceProviderFactory = printerServiceProviderFactory;
            _platformService = platformService;
        }

        public string Handle(string printerName)
        {

            Logger.Info("\n * ********************** Set Printer Details Start *********************** \n");

            string statusMessage = string.Empty;

            if (string.IsNullOrEmpty(printerName))
            {
                Logger.Info("No printer details passed through from the UI");
                statusMessage = ConstantStrings.ERR5014_MESSAGE;
            }
            else
            {
                Logger.Info($"Printer name is: {printerName}");
                // Stored before the status check, so the chosen name stays in shared state even
                // when the printer is missing or its check fails.
                CmsHub.PrinterStateData.AddOrUpdate("printerName", printerName, (key, oldValue) => printerName);

                PrinterService printerService = _printerServiceProviderFactory.CreatePrinterServiceProvider().GetPrinterServiceFor(printerName);

                // A missing printer, a failed check and a null check result all give the same
                // ERR5014 message; only a successful check returns INF1011.
                if (printerService == null)
                {
                    statusMessage = ConstantStrings.ERR5014_MESSAGE;
                }
                else if (printerService.CheckPrinterStatus()?.IsSuccess ?? false)
                {
                    Logger.Info($"CheckPrinterStatus success.");
                    statusMessage = ConstantStrings.INF1011_MESSAGE;
                }
                else
                {
                    Logger.Info($"CheckPrinterStatus failed.");
                    statusMessage = ConstantStrings.ERR5014_MESSAGE;
                }
            }

            Logger.Info("\n * ********************** Set Printer Details Ended *********************** \n");

            return statusMessage;
        }
    }
}
