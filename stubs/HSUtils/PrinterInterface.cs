// Stand-in for the vendor library HSUtils' PrinterInterface (CMSPrinterDLL over the SP35 / Magicard printer DLLs and
// the spooler). A printer is the folder printers/<printer name>/ of the simulated devices folder with a printer.json:
//   { "driver": "SP35" | "Magicard", "status": "READY" | "BUSY" | "OFFLINE" | "ERROR",
//     "cardsInHopper": 10, "cardInPrinter": false }
// Feeding moves a card from the hopper into the printer; a print (taking a card from the hopper when none is in)
// writes the image and strings it was given to printers/<printer name>/printed/<yyyyMMddHHmmssfff>.json and ejects.
using System;
using System.Collections.Generic;
using System.IO;
using HSWinSCard;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace HSUtils
{
    /// <summary>
    /// Every change to a printer goes through Update, which holds one lock shared by all instances
    /// while it reads printer.json. Update rejects a printer whose file is missing or unparsable
    /// (PRINTER_NOT_FOUND) or whose status is not READY (PRINTER_NOT_READY), then runs the
    /// operation and writes the JSON back whatever code the operation returned. ReadLocalPrinters
    /// lists only the folders whose driver matches this instance's driver, sorted ordinally.
    /// CheckPrinterStatus reports PRINTER_STATUS_UNKNOWN for a status text it cannot parse.
    /// </summary>
    public static class PrinterInterface
    {
        public enum PrinterStatus
        {
            PRINTER_STATUS_UNKNOWN,
            PRINTER_STATUS_READY,
            PRINTER_STATUS_BUSY,
            PRINTER_STATUS_OFFLINE,
            PRINTER_STATUS_ERROR
        }

        public class ImageDetailsContainer
        {
            public string imageFilePath;
            public int XImage, YImage, imageWidth, imageHeight;

            public void clear()
            {
                imageFilePath = null;
                XImage = YImage = imageWidth = imageHeight = 0;
            }
        }

        public class PrintStringContainer
        {
            public string stringText;
            public int stringStartX, stringStartY, stringEndX, stringEndY, stringFontSize;
            public string stringFontWeight, stringFontFamily, stringAlignment;

            public void clear()
            {
                stringText = stringFontWeight = stringFontFamily = stringAlignment = null;
                stringStartX = stringStartY = stringEndX = stringEndY = stringFontSize = 0;
            }
        }

        public class CMSPrinterDLL
        {
            private static readonly object FileLock = new object();
            private readonly string _driver;

            /// <param name="driver">the printer DLL this instance drives: "SP35" or "Magicard"</param>
            public CMSPrinterDLL(string driver)
            {
                _driver = driver;
            }

            public CommonReturnCode ReadLocalPrinters(out List<string> printers, string logPath)
            {
                printers = new List<string>();
                string root = SimulatedDevices.PrintersFolder;
                if (!Directory.Exists(root)) return CommonReturnCode.SUCCESS;
                foreach (string dir in Directory.GetDirectories(root))
                {
                    JObject printer = Read(Path.GetFileName(dir));
                    if (printer != null && string.Equals((string)printer["driver"], _driver, StringComparison.OrdinalIgnoreCase))
                        printers.Add(Path.GetFileName(dir));
                }
                printers.Sort(StringComparer.Ordinal);
                return CommonReturnCode.SUCCESS;
            }

            public CommonReturnCode CheckPrinterStatus(string printerName, out PrinterStatus status, string logPath)
            {
                status = PrinterStatus.PRINTER_STATUS_UNKNOWN;
                JObject printer = Read(printerName);
                if (printer == null) return CommonReturnCode.PRINTER_NOT_FOUND;
                Enum.TryParse("PRINTER_STATUS_" + (string)printer["status"], true, out status);
                return CommonReturnCode.SUCCESS;
            }

            public CommonReturnCode FeedCard(string printerName, string logPath)
            {
                return Update(printerName, printer =>
                {
                    if ((bool?)printer["cardInPrinter"] ?? false) return CommonReturnCode.SUCCESS;
                    return TakeFromHopper(printer) ? CommonReturnCode.SUCCESS : CommonReturnCode.NO_CARD;
                });
            }

            public CommonReturnCode PrintAndEjectCard(string printerName, bool print, ImageDetailsContainer image,
                PrintStringContainer string1, PrintStringContainer string2, PrintStringContainer string3, string logPath)
            {
                return Update(printerName, printer =>
                {
                    if (!((bool?)printer["cardInPrinter"] ?? false) && !(print && TakeFromHopper(printer)))
                        return CommonReturnCode.NO_CARD;
                    if (print)
                    {
                        if (string.IsNullOrEmpty(image?.imageFilePath) || !File.Exists(image.imageFilePath))
                            return CommonReturnCode.INVALID_PARAMETER;
                        string dir = Path.Combine(SimulatedDevices.PrintersFolder, printerName, "printed");
                        Directory.CreateDirectory(dir);
                        var record = new
                        {
                            image = new { image.XImage, image.YImage, image.imageWidth, image.imageHeight,
                                          image.imageFilePath, data = Convert.ToBase64String(File.ReadAllBytes(image.imageFilePath)) },
                            strings = new[] { string1, string2, string3 }
                        };
                        File.WriteAllText(Path.Combine(dir, DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + ".json"),
                            JsonConvert.SerializeObject(record, Formatting.Indented));
                    }
                    printer["cardInPrinter"] = false;
                    return CommonReturnCode.SUCCESS;
                });
            }

            private static bool TakeFromHopper(JObject printer)
            {
                int left = (int?)printer["cardsInHopper"] ?? 0;
                if (left <= 0) return false;
                printer["cardsInHopper"] = left - 1;
                printer["cardInPrinter"] = true;
                return true;
            }

            private CommonReturnCode Update(string printerName, Func<JObject, CommonReturnCode> operation)
            {
                lock (FileLock)
                {
                    JObject printer = Read(printerName);
                    if (printer == null) return CommonReturnCode.PRINTER_NOT_FOUND;
                    if (!string.Equals((string)printer["status"], "READY", StringComparison.OrdinalIgnoreCase))
                        return CommonReturnCode.PRINTER_NOT_READY;
                    var rc = operation(printer);
                    File.WriteAllText(PrinterFile(printerName), printer.ToString());
                    return rc;
                }
            }

            private static string PrinterFile(string printerName) =>
                Path.Combine(SimulatedDevices.PrintersFolder, printerName ?? "", "printer.json");

            private static JObject Read(string printerName)
            {
                string path = PrinterFile(printerName);
                if (string.IsNullOrEmpty(printerName) || !File.Exists(path)) return null;
                try { return JObject.Parse(File.ReadAllText(path)); }
                catch (JsonException) { return null; }
            }
        }
    }
}
