/*
 * A printer service for one named SP35 printer; PrinterService, with the given adapter, supplies
 * all behaviour.
 */
using ExternalServices.Adapters;

namespace ExternalServices.PrinterServices
{
    /// <summary>   An SP35 printer. </summary>
    public class SP35Service : PrinterService
    {
        public SP35Service(IPrinterAdapter printerAdapter, string printerName) : base(printerAdapter, printerName)
        {
        }
    }
}
