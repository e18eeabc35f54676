using System;
using HSUtils;

namespace ExternalServices.Adapters.SP35
{
    public interface ISP35Adapter : IPrinterAdapter
    {
    }

    /// <summary>   The SP35 card printers, through the SP35 printer DLL. </summary>
    public class SP35Adapter : BasePrinterAdapter, ISP35Adapter
    {
        /// <summary>
        /// Only picks the SP35 DLL and log path. Printer names go to the DLL exactly as given.
        /// </summary>
        public SP35Adapter()
        {
            _cmsPrinterDll = new PrinterInterface.CMSPrinterDLL("SP35");
            _logPath = AppDomain.CurrentDomain.BaseDirectory;
        }
    }
}
