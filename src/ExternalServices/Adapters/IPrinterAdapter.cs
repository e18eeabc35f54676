using System;
using System.Collections.Generic;
using ExternalServices.Model.Device;
using ExternalServices.Model.Responses;

namespace ExternalServices.Adapters
{
    /// <summary>
    /// Every operation takes the printer name explicitly, so one adapter can address any installed
    /// printer, such as one reported by GetPrinterList.
    /// </summary>
    public interface IPrinterAdapter
    {
        /// <summary>
        /// This method returns a DataResponse with a list of printers installed on the machine
        /// </summary>
        DataResponse<List<String>> GetPrinterList();

        /// <summary>
        /// This method returns if printer is ready to printer is not
        /// </summary>
        Response CheckPrinterStatus(string printerName);

        /// <summary>
        /// This method returns if printer is feed the card
        /// </summary>
        Response FeedCardToPrinter(string printerName);

        /// <summary>
        /// This method returns if printer is succesfully print and eject card
        /// </summary>
        Response PrintAndEjectCard(string printerName, string imagePath,
            string preferredName, string subjectUuid, CardLayoutDetails cardLayoutDetails);

        /// <summary>
        /// This method returns if the card is successfully ejected
        /// </summary>
        Response EjectCardFromPrinter(string printerName);
    }
}
