/*
 * Holds the printer services and connected printer names built by the factory, and finds a service
 * by exact printer name. Both lists are stored as passed in.
 */
using System.Collections.Generic;
using ExternalServices.PrinterServices;

namespace ExternalServices
{
    public class PrinterServiceProvider
    {
        private readonly List<PrinterService> _printerServices;
        private readonly List<string> _connectedPrinters;
        public PrinterServiceProvider(List<PrinterService> printerServices, List<string> connectedPrinters)
        {
            _printerServices = printerServices;
            _connectedPrinters = connectedPrinters;
        }

        public List<PrinterService> GetPrinterServices()
        {
            return _printerServices;
        }

        public List<string> GetListOfPrinters()
        {
            return _connectedPrinters;
        }

        /// <summary>
        /// Returns the first service whose PrinterName matches exactly and case-sensitively, or
        /// null. A contactless entry is reached by its full name, such as "P1 [Contactless]".
        /// </summary>
        public PrinterService GetPrinterServiceFor(string printerName)
        {
            PrinterService printerService = null;
            foreach (PrinterService ps in _printerServices)
            {
                if (string.Equals(ps.PrinterName, printerName))
                {
                    printerService = ps;
                    break;
                }
            }
            return printerService;
        }
    }
}
