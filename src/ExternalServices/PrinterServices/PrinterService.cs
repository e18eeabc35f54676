/*
 * Base class for printer services that pass each operation to a printer adapter along with the
 * stored PrinterName. Each operation wraps the adapter call, so an exception is logged and
 * returned as a failed Response instead of being thrown; otherwise the adapter's own Response is
 * returned unchanged.
 */
using ExternalServices.Adapters;
using ExternalServices.Model.Device;
using ExternalServices.Model.Responses;
using NLog;
using System;

namespace ExternalServices.PrinterServices
{
    public abstract class PrinterService
    {
        private readonly ILogger Logger;
        private IPrinterAdapter _printerAdapter;

        /// <summary>
        /// Lets a caller supply the logger; the other constructor gets one from NLog instead.
        /// </summary>
        protected PrinterService(IPrinterAdapter printerAdapter, string printerName, ILogger logger)
        {
            Logger = logger;
            _printerAdapter = printerAdapter;
            PrinterName = printerName;
        }

        protected PrinterService(IPrinterAdapter printerAdapter, string printerName)
        {
            Logger = LogManager.GetCurrentClassLogger();
            _printerAdapter = printerAdapter;
            PrinterName = printerName;
        }

        public string PrinterName { get; set; }

        /// <summary>
        /// Here and in the three methods below, the empty Response created first is returned only
        /// when the adapter throws, after IsSuccess is set to false.
        /// </summary>
        public Response CheckPrinterStatus()
        {
            Response response = new Response();

            try
            {
                response = _printerAdapter.CheckPrinterStatus(PrinterName);

            }
            catch (Exception ex)
            {
                response.IsSuccess = false;
                Logger.Info($"Exception: CheckPrinterStatus method failed.  Error message is: {ex.Message}");
            }

            return response;
        }

        public Response FeedCardToPrinter()
        {
            Response response = new Response();

            try
            {
                response = _printerAdapter.FeedCardToPrinter(PrinterName);

            }
            catch (Exception ex)
            {
                response.IsSuccess = false;
                Logger.Info($"Exception: FeedCardToPrinter method failed.  Error message is: {ex.Message}");
            }

            return response;
        }

        /// <summary>
        /// Passes the image path, preferred name, subject Uuid and layout details through
        /// unchanged; this class does no checking of them.
        /// </summary>
        public Response PrintAndEjectCard(string imagePath, string preferredName, string subjectUuid, CardLayoutDetails cardLayoutDetails)
        {
            Response response = new Response();

            try
            {
                 response = _printerAdapter.PrintAndEjectCard(PrinterName, imagePath, preferredName, subjectUuid, cardLayoutDetails);

            }
            catch (Exception ex)
            {
                response.IsSuccess = false;
                Logger.Info($"Exception: PrintAndEjectCard method failed.  Error message is: {ex.Message}");
            }

            return response;
        }

        public Response EjectCardFromPrinter()
        {
            Response response = new Response();

            try
            {
                response = _printerAdapter.EjectCardFromPrinter(PrinterName);

            }
            catch (Exception ex)
            {
                response.IsSuccess = false;
                Logger.Info($"Exception: EjectCardFromPrinter method failed.  Error message is: {ex.Message}");
            }

            return response;
        }
    }
}
