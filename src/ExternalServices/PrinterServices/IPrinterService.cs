using ExternalServices.Model.Device;
using ExternalServices.Model.Responses;

namespace ExternalServices.PrinterServices
{
    /// <summary>
    /// Mirrors IPrinterAdapter without the printer name, so the implementation fixes the target
    /// printer. There is no way to list printers here.
    /// </summary>
    public interface IPrinterService
    {
        /// <summary>
        /// This method returns if printer is ready to printer is not
        /// </summary>
        Response CheckPrinterStatus();

        /// <summary>
        /// This method returns if printer is feed the card
        /// </summary>
        Response FeedCardToPrinter();

        /// <summary>
        /// This method returns if printer is succesfully print and eject card
        /// </summary>
        Response PrintAndEjectCard(string imagePath, string preferredName, string subjectUuid, CardLayoutDetails cardLayoutDetails);

        /// <summary>
        /// This method returns if the card is successfully ejected
        /// </summary>
        Response EjectCardFromPrinter();

    }
}
