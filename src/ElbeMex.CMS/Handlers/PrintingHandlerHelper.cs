/*
 * Wraps the printer and image steps shared by the printing handlers. The lookup steps (card
 * layout, image type, image processing, writing the image file, printer name, printer service) and
 * the card feed throw a CmsProcessException with an INITIATING_SMARTCARD status when they fail. A
 * failed print reports FINALISING_CERTIFICATES instead, and a failed eject is only logged. The
 * printer name comes from CmsHub.PrinterStateData, and each GetPrinterService call builds a fresh
 * provider from the injected factory.
 */
using ExternalServices.Model.Constants;
using ExternalServices.Model.Exceptions;
using ExternalServices.PrinterServices;
using ExternalServices.Utility;
using NLog;
using System.IO;
using CrossCutter;
using VALDEREN.Common;
using System.Threading;
using ExternalServices.Model.Device;
using ExternalServices;
using ExternalServices.Model.Responses;

namespace ElbeMex.CMS.Handlers
{
    public class PrintingHandlerHelper : IPrintingHandlerHelper
    {
        protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly IPrinterServiceProviderFactory _printerServiceProviderFactory;

        public PrintingHandlerHelper(
            IPrinterServiceProviderFactory printerServiceProviderFactory
        )
        {
            _printerServiceProviderFactory = printerServiceProviderFactory;
        }

        public CardLayoutDetails GetCardLayoutDetails(string cardLayout)
        {
            // A layout name with no match yields null and is reported with ERR5014, the same
            // message used for the image and printer-name failures.
            var cardLayoutDetails = CardLayoutLookup.FindCardLayoutDetails(cardLayout);

            if (cardLayoutDetails == null)
            {
                Logger.Info("Failed to get card layout details");
                throw new CmsProcessException(new CmsProcessStatus(ConstantStrings.INITIATING_SMARTCARD,
                    ExternalServices.Model.Types.StatusType.ERROR, ConstantStrings.ERR5014_MESSAGE));
            }

            return cardLayoutDetails;
        }

        public string ProcessImage(string imageString, CardLayoutDetails cardLayoutDetails)
        {
            var imagePath = string.Empty;
            // Images are saved in an Images folder beside the log location: for a Log.LogPath of
            // C:\App\Logs, Directory.GetParent gives C:\App, so the folder is C:\App\Images.
            var folderToSaveImages = Path.Combine(Directory.GetParent(Log.LogPath).FullName, "Images");

            // get image type
            var imageTypeResponse = ImageUtility.GetImageType(imageString);

            // A null response, IsSuccess false or a null Data all count as failure; the
            // null-conditional with ?? false turns a missing response into false.
            if (!(imageTypeResponse?.IsSuccess ?? false) || imageTypeResponse.Data == null)
            {
                Logger.Info("Failed to get image type.");
                throw new CmsProcessException(new CmsProcessStatus(ConstantStrings.INITIATING_SMARTCARD,
                ExternalServices.Model.Types.StatusType.ERROR, ConstantStrings.ERR5014_MESSAGE));
            }

            // The detected image type is kept and passed as the file extension when the processed
            // image is written.
            var extension = imageTypeResponse.Data;

            // process image 
            var getImageResponse = ImageUtility.ProcessImage(imageString, cardLayoutDetails);

            if (!(getImageResponse?.IsSuccess ?? false) || getImageResponse.Data == null)
            {
                Logger.Info("Failed to process image.");
                throw new CmsProcessException(new CmsProcessStatus(ConstantStrings.INITIATING_SMARTCARD,
                ExternalServices.Model.Types.StatusType.ERROR, ConstantStrings.ERR5014_MESSAGE));
            }

            // The using block disposes the processed image once it is written, including when the
            // write fails and the exception is thrown.
            using (var image = getImageResponse.Data)
            {
                // write image to file
                var getPathResponse = ImageUtility.WriteImageToFile(image, extension, folderToSaveImages);

                // The ! applies to the nullable IsSuccess, so a null response gives null, and ??
                // true treats that as failure.
                if (!getPathResponse?.IsSuccess ?? true)
                {
                    Logger.Info("Failed to write image to file.");
                    throw new CmsProcessException(new CmsProcessStatus(ConstantStrings.INITIATING_SMARTCARD,
                    ExternalServices.Model.Types.StatusType.ERROR, ConstantStrings.ERR5014_MESSAGE));
                }
                else
                {
                    Logger.Info("Successfully written image to file.");
                    imagePath = getPathResponse.Data;
                }
            }

            return imagePath;
        }

        public string GetPrinterName()
        {
            // A missing printerName key leaves printerName null, which the IsNullOrEmpty check
            // then rejects.
            CmsHub.PrinterStateData.TryGetValue("printerName", out var printerName);

            if (string.IsNullOrEmpty(printerName))
            {
                Logger.Info("Printer name is not set.");
                throw new CmsProcessException(new CmsProcessStatus(ConstantStrings.INITIATING_SMARTCARD,
                ExternalServices.Model.Types.StatusType.ERROR, ConstantStrings.ERR5014_MESSAGE));
            }

            Logger.Info("Printer name is: " + printerName);
            return printerName;
        }

        public PrinterService GetPrinterService(string printerName)
        {
            // get printer service
            var printerService = _printerServiceProviderFactory.CreatePrinterServiceProvider().GetPrinterServiceFor(printerName);

            if (printerService == null)
            {
                Logger.Info("Failed to load printer service.");
                throw new CmsProcessException(new CmsProcessStatus(ConstantStrings.INITIATING_SMARTCARD,
                    ExternalServices.Model.Types.StatusType.ERROR, ConstantStrings.ERR5022_MESSAGE));
            }

            Logger.Info("Loaded printer service for: " + printerName);
            return printerService;
        }

        public void FeedCardToPrinter(PrinterService printerService)
        {
            // After a successful feed, the calling thread is blocked for 5000 ms (5 s) before
            // returning. A null response or IsSuccess false throws with ERR5000.
            if (printerService.FeedCardToPrinter()?.IsSuccess ?? false)
            {
                Thread.Sleep(5000);
                Logger.Info("Smartcard inserted in printer successfully");
            }
            else
            {
                Logger.Info("Failed to feed card to printer.");
                throw new CmsProcessException(new CmsProcessStatus(ConstantStrings.INITIATING_SMARTCARD,
                    ExternalServices.Model.Types.StatusType.ERROR, ConstantStrings.ERR5000_MESSAGE));
            }
        }

        /// <summary>
        /// Prints and ejects the card in one printer call. A failure, including a null response,
        /// throws under FINALISING_CERTIFICATES with ERR5011.
        /// </summary>
        public void PrintAndEjectCard(PrinterService printerService, string imagePath, string preferredName, string subjectUuid, CardLayoutDetails cardLayoutDetails)
        {
            // Print & Eject
            if (printerService.PrintAndEjectCard(imagePath, 
                preferredName,
                subjectUuid,                
                cardLayoutDetails)?.IsSuccess ?? false)
            {
                Logger.Info("Smartcard printed successfully");
            }
            else
            {
                Logger.Info("Failed to print card.");
                throw new CmsProcessException(new CmsProcessStatus(ConstantStrings.FINALISING_CERTIFICATES,
                    ExternalServices.Model.Types.StatusType.ERROR, ConstantStrings.ERR5011_MESSAGE));
            }            
        }

        public void EjectCardFromPrinter(PrinterService printerService)
        {
            Logger.Info("About to eject card from printer");

            // Never throws on a failed or null eject response; callers only see a log entry.
            if (printerService.EjectCardFromPrinter()?.IsSuccess ?? false)
            {
                Logger.Info("Smartcard ejected successfully");
            }
            else
            {
                Logger.Info("Failed to eject card.");                
            }            
        }
    }
}
