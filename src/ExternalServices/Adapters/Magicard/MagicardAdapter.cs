/*
 * Drives Magicard card printers through the vendor printer DLL via BasePrinterAdapter. The four
 * printer operations hide the base versions with new and strip the " [Contactless]" suffix from
 * the printer name first. As a result, both names of a printer reach the DLL as one device. A call
 * made through a BasePrinterAdapter-typed reference reaches the base method with the name
 * unchanged.
 */
using System;
using ExternalServices.Model.Device;
using ExternalServices.Model.Responses;
using HSUtils;

namespace ExternalServices.Adapters.Magicard
{
    public interface IMagicardAdapter : IPrinterAdapter
    {
    }

    /// <summary>
    /// The Magicard card printers, through the Magicard printer DLL. Each printer is also offered as
    /// "name [Contactless]" (PrinterServiceProviderFactory); that is the same printer to the DLL.
    /// </summary>
    public class MagicardAdapter : BasePrinterAdapter, IMagicardAdapter
    {
        /// <summary>
        /// Matched ordinally, so the case and the leading space must be exact.
        /// </summary>
        private const string CONTACTLESS_SUFFIX = " [Contactless]";

        public MagicardAdapter()
        {
            _cmsPrinterDll = new PrinterInterface.CMSPrinterDLL("Magicard");
            _logPath = AppDomain.CurrentDomain.BaseDirectory;
        }

        public new Response CheckPrinterStatus(string printerName)
        {
            return base.CheckPrinterStatus(DevicePrinterName(printerName));
        }

        public new Response FeedCardToPrinter(string printerName)
        {
            return base.FeedCardToPrinter(DevicePrinterName(printerName));
        }

        public new Response PrintAndEjectCard(string printerName, string imagePath, string preferredName, string subjectUuid, CardLayoutDetails cardLayoutDetails)
        {
            return base.PrintAndEjectCard(DevicePrinterName(printerName), imagePath, preferredName, subjectUuid, cardLayoutDetails);
        }

        public new Response EjectCardFromPrinter(string printerName)
        {
            return base.EjectCardFromPrinter(DevicePrinterName(printerName));
        }

        private static string DevicePrinterName(string printerName)
        {
            // "Card1 [Contactless]" becomes "Card1", "Card1 [contactless]" stays as it is, and
            // null passes through as null.
            return printerName != null && printerName.EndsWith(CONTACTLESS_SUFFIX, StringComparison.Ordinal)
                ? printerName.Substring(0, printerName.Length - CONTACTLESS_SUFFIX.Length)
                : printerName;
        }
    }
}
