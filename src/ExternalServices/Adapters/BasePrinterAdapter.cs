/*
 * Wraps the printer interface held in _cmsPrinterDll so that callers get Response objects instead
 * of raw return codes. Each public method starts with a response marked successful and makes one
 * call into the printer interface, passing the printer name and _logPath. It logs the outcome and
 * sets IsSuccess to false when the call returns anything other than CommonReturnCode.SUCCESS. A
 * failed return code is reported through IsSuccess, not as an exception. The methods share no
 * state besides the two protected fields.
 */
using System.Collections.Generic;
using ExternalServices.Model.Device;
using ExternalServices.Model.Responses;
using HSUtils;
using NLog;

namespace ExternalServices.Adapters
{
    /// <summary>   An abstract printer adapter. </summary>
    public class BasePrinterAdapter
    {
        /// <summary>   The logger. </summary>
        protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Every public method calls through this field, so it must be set before any of them runs;
        /// a null value makes each call throw NullReferenceException.
        /// </summary>
        protected PrinterInterface.CMSPrinterDLL _cmsPrinterDll;
        /// <summary>
        /// Passed unchanged as the last argument of every printer-interface call in this class.
        /// </summary>
        protected string _logPath;

        /// <summary>   Gets the list of printers. </summary>
        ///
        /// <returns>   A DataResponse&lt;List&lt;string&gt;&gt; </returns>
        public DataResponse<List<string>> GetPrinterList()
        {
            // IsSuccess starts true and is switched off only when the interface call fails, so a
            // successful path needs no extra assignment.
            DataResponse<List<string>> response = new DataResponse<List<string>>();
            response.IsSuccess = true;

            CommonReturnCode returnCode = CommonReturnCode.SUCCESS;
            List<string> printerList = null;

            // The list comes back through the out parameter; its initial null value is overwritten
            // by the call.
            returnCode = _cmsPrinterDll.ReadLocalPrinters(out printerList, _logPath);
            // On failure the empty list goes only into the local variable and response.Data is
            // never assigned, so callers must check IsSuccess before reading Data.
            if (returnCode != CommonReturnCode.SUCCESS)
            {
                Logger.Info( "Failed to get list of printers. Return code: {0}", returnCode);
                printerList = new List<string>();
                response.IsSuccess = false;
            }
            else
            {
                Logger.Info("ReadLocalPrinters method call success");
                // Data is set only here, on the success path, to the list the interface returned.
                response.Data = printerList;
            }

            return response;
        }


        /// <summary>   Check printer status. </summary>
        ///
        /// <param name="printerName">  Name of the printer. </param>
        ///
        /// <returns>   A Response. </returns>
        public Response CheckPrinterStatus(string printerName)
        {
            Response response = new Response();
            response.IsSuccess = true;

            PrinterInterface.PrinterStatus status = PrinterInterface.PrinterStatus.PRINTER_STATUS_UNKNOWN;
            CommonReturnCode returnCode = CommonReturnCode.SUCCESS;

            // Success needs two conditions: the call must return SUCCESS and the reported status
            // must be PRINTER_STATUS_READY. For example, a SUCCESS return with any other status
            // still yields IsSuccess false, and only the logged text tells the two failure cases
            // apart.
            returnCode = _cmsPrinterDll.CheckPrinterStatus(printerName, out status, _logPath);
            if (returnCode != CommonReturnCode.SUCCESS)
            {
                Logger.Info(string.Format("Failed to check printer status for printer {0}.  Error code: {1}", printerName, returnCode));
                response.IsSuccess = false;
            }
            else if (status != PrinterInterface.PrinterStatus.PRINTER_STATUS_READY)
            {
                Logger.Info(string.Format("Printer {0} is not in the ready state.  Status is: {1}", printerName, status));
                response.IsSuccess = false;
            }
            else
            {
                Logger.Info("Printer " + printerName + " is ready to use");
            }

            return response;
        }


        /// <summary>   Feeds a card from the hopper into the printer. </summary>
        ///
        /// <param name="printerName">  Name of the printer. </param>
        ///
        /// <returns>   A Response. </returns>
        public Response FeedCardToPrinter(string printerName)
        {
            Response response = new Response();
            response.IsSuccess = true;

            // A single call with no out values, so the return code alone decides the result.
            CommonReturnCode returnCode = _cmsPrinterDll.FeedCard(printerName, _logPath);
            if (returnCode != CommonReturnCode.SUCCESS)
            {
                Logger.Info(string.Format("Failed to feed card to printer {0}.  Error code: {1}", printerName, returnCode));
                response.IsSuccess = false;
            }
            else
            {
                Logger.Info("FeedCard success.");
            }

            return response;
        }


        /// <summary>   Print and eject card. </summary>
        ///
        /// <param name="printerName">          Name of the printer. </param>
        /// <param name="imagePath">            Full pathname of the image file. </param>
        /// <param name="preferredName">        Name of the preferred. </param>
        /// <param name="subjectUuid">          The subject uuid. </param>
        /// <param name="cardLayoutDetails">    The card layout details. </param>
        ///
        /// <returns>   A Response. </returns>
        public Response PrintAndEjectCard(string printerName, string imagePath, string preferredName, string subjectUuid, CardLayoutDetails cardLayoutDetails)
        {
            Response response = new Response();
            response.IsSuccess = true;

            //Populate image structure
            PrinterInterface.ImageDetailsContainer imageDetail = new PrinterInterface.ImageDetailsContainer();
            // Each layout value is a string parsed with int.Parse, so "120" becomes 120. Text that
            // is not a whole number throws FormatException, and null throws ArgumentNullException.
            // Either one happens before the printer is called and propagates to the caller,
            // because this method has no catch.
            imageDetail.imageFilePath = imagePath;
            imageDetail.XImage = int.Parse(cardLayoutDetails.ImageXCoOrdinate);
            imageDetail.YImage = int.Parse(cardLayoutDetails.ImageYCoOrdinate);
            imageDetail.imageWidth = int.Parse(cardLayoutDetails.ImageWidth);
            imageDetail.imageHeight = int.Parse(cardLayoutDetails.ImageHeight);

            //Populate string (title) structure
            PrinterInterface.PrintStringContainer stringDetail1 = new PrinterInterface.PrintStringContainer();
            // The first text slot takes subjectUuid and its position, font and alignment from the
            // String1 layout fields.
            stringDetail1.stringText = subjectUuid;
            stringDetail1.stringStartX = int.Parse(cardLayoutDetails.String1StartXCoOrdinate);
            stringDetail1.stringStartY = int.Parse( cardLayoutDetails.String1StartYCoOrdinate);
            stringDetail1.stringEndX = int.Parse( cardLayoutDetails.String1EndXCoOrdinate);
            stringDetail1.stringEndY = int.Parse( cardLayoutDetails.String1EndYCoOrdinate);
            stringDetail1.stringFontSize = int.Parse(cardLayoutDetails.String1FontSize);
            stringDetail1.stringFontWeight = cardLayoutDetails.String1FontWeight;
            stringDetail1.stringFontFamily = cardLayoutDetails.String1FontFamily;
            stringDetail1.stringAlignment = cardLayoutDetails.String1TextAlignment;

            //Populate string (preferred name) structure
            PrinterInterface.PrintStringContainer stringDetail2 = new PrinterInterface.PrintStringContainer();
            // The second text slot takes preferredName and is laid out by the String2 layout
            // fields, mirroring the first slot field by field.
            stringDetail2.stringText = preferredName;
            stringDetail2.stringStartX =int.Parse( cardLayoutDetails.String2StartXCoOrdinate);
            stringDetail2.stringStartY = int.Parse( cardLayoutDetails.String2StartYCoOrdinate);
            stringDetail2.stringEndX = int.Parse( cardLayoutDetails.String2EndXCoOrdinate);
            stringDetail2.stringEndY = int.Parse( cardLayoutDetails.String2EndYCoOrdinate);
            stringDetail2.stringFontSize = int.Parse( cardLayoutDetails.String2FontSize);
            stringDetail2.stringFontWeight = cardLayoutDetails.String2FontWeight;
            stringDetail2.stringFontFamily = cardLayoutDetails.String2FontFamily;
            stringDetail2.stringAlignment = cardLayoutDetails.String2TextAlignment;

            //Populate string (third string) structure - not used
            PrinterInterface.PrintStringContainer stringDetail3 = new PrinterInterface.PrintStringContainer();
            // The interface call takes three text containers, so the third is still passed,
            // cleared.
            stringDetail3.clear();

            //Print and eject card
            CommonReturnCode returnCode = CommonReturnCode.SUCCESS;
            // The second argument is true here. EjectCardFromPrinter makes this same call with
            // false and all containers cleared, so this flag is the only switch between the two
            // paths.
            returnCode = _cmsPrinterDll.PrintAndEjectCard(printerName, true, imageDetail, stringDetail1, stringDetail2, stringDetail3, _logPath);
            if (returnCode != CommonReturnCode.SUCCESS)
            {
                Logger.Info(string.Format("Failed to print and eject card.  Error code: {0}", returnCode));
                response.IsSuccess = false;
            }
            else
            {
                Logger.Info("PrintAndEjectCard success.");
            }

            return response;
        }


        /// <summary>   Eject card from printer. </summary>
        ///
        /// <param name="printerName">  Name of the printer. </param>
        ///
        /// <returns>   A Response. </returns>
        public Response EjectCardFromPrinter(string printerName)
        {
            Response response = new Response();
            response.IsSuccess = true;

            // Every container is cleared before the call because the interface signature requires
            // all four even when no content is given.
            PrinterInterface.ImageDetailsContainer imageDetail = new PrinterInterface.ImageDetailsContainer();
            imageDetail.clear();

            PrinterInterface.PrintStringContainer stringDetail1 = new PrinterInterface.PrintStringContainer();
            stringDetail1.clear();

            PrinterInterface.PrintStringContainer stringDetail2 = new PrinterInterface.PrintStringContainer();
            stringDetail2.clear();

            PrinterInterface.PrintStringContainer stringDetail3 = new PrinterInterface.PrintStringContainer();
            stringDetail3.clear();

            CommonReturnCode returnCode = CommonReturnCode.SUCCESS;
            // Same call and same log messages as PrintAndEjectCard, so log entries from the two
            // methods read alike; only the false flag and the empty containers differ.
            returnCode = _cmsPrinterDll.PrintAndEjectCard(printerName, false, imageDetail, stringDetail1, stringDetail2, stringDetail3, _logPath);
            if (returnCode != CommonReturnCode.SUCCESS)
            {
                Logger.Info(string.Format("Failed to print and eject card.  Error code: {0}", returnCode));
                response.IsSuccess = false;
            }
            else
            {
                Logger.Info("PrintAndEjectCard success.");
            }

            return response;
        }
    }
}
