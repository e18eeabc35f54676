/*
 * Covers the printer steps: reading layout details, preparing the image, choosing the printer,
 * feeding the card, then printing and ejecting it.
 */
using ExternalServices.Model.Device;
using ExternalServices.PrinterServices;

namespace ElbeMex.CMS.Handlers
{
    public interface IPrintingHandlerHelper
    {
        CardLayoutDetails GetCardLayoutDetails(string cardLayout);
        string ProcessImage(string imageString, CardLayoutDetails cardLayoutDetails);
        string GetPrinterName();
        PrinterService GetPrinterService(string printerName);
        void FeedCardToPrinter (PrinterService printerService);
        /// <summary>
        /// Prints the prepared image with the name and UUID and then ejects the card.
        /// </summary>
        void PrintAndEjectCard(PrinterService printerService, string imagePath, string preferredName, string subjectUuid, CardLayoutDetails cardLayoutDetails);
        void EjectCardFromPrinter (PrinterService printerService);
    }
}
