/*
 * A printer service for one named Magicard printer; PrinterService, with the given adapter,
 * supplies all behaviour.
 */
using ExternalServices.Adapters;

namespace ExternalServices.PrinterServices
{
    /// <summary>   A Magicard printer. </summary>
    public class MagicardService : PrinterService
    {
        public MagicardService(IPrinterAdapter printerAdapter, string printerName) : base(printerAdapter, printerName)
        {
        }
    }
}
