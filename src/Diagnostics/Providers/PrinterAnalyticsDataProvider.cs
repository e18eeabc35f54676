/*
 * Detects whether card-printer drivers from two manufacturers are installed by checking the
 * registry driver entries for a fixed list of driver names. GetData runs the scan synchronously,
 * then wraps the result in a completed task. Results accumulate in one instance dictionary that
 * starts with both flags false. A scan only ever sets flags to true, so once set they stay true
 * for later calls on the same instance, and the same dictionary object is returned each time.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using System;
using Diagnostics.Abstractions;
using Diagnostics.Enums;

namespace Diagnostics.Providers
{
    public class PrinterAnalyticsDataProvider : IAnalyticsDataProvider
    {
        private readonly IRegistryAdapter _registryAdapter;

        /// <summary>
        /// The keys match the Printers model's property names.
        /// </summary>
        private Dictionary<string, object> _PrinterDetails = new Dictionary<string, object>
        {
            { "Is_Magicard_Printer_Installed", false },
            { "Is_Datacard_Printer_Installed", false }
        };

        public PrinterAnalyticsDataProvider(IRegistryAdapter registryAdapter)
        {
            _registryAdapter = registryAdapter ?? throw new ArgumentNullException(nameof(registryAdapter));
        }

        public string Category => "Printers";

        public Task<Dictionary<string, object>> GetData()
        {
            PrinterDriversInstalled();
            return Task.FromResult(_PrinterDetails);
        }

        public void PrinterDriversInstalled()
        {
            List<string> PrinterList = new List<string>();
            PrinterList.Add("Doh (V2)");
            PrinterList.Add("Magicard 300 (V2)");
            PrinterList.Add("Magicard D (V2)");
            PrinterList.Add("Datacard Printer");

            foreach (string name in PrinterList)
            {
                // Each name is looked up under both the x64 and the x86 Version-3 driver trees,
                // and the Manufacturer value, not the driver name, decides which flag it counts
                // toward.
                string Installed_x64 = _registryAdapter.GetRegistryValue(RegistryRootFolder.HK_Local_Machine,
            @"SYSTEM\CurrentControlSet\Control\Print\Environments\Windows x64\Drivers\Version-3\" + name, @"Manufacturer");
                string Installed_x86 = _registryAdapter.GetRegistryValue(RegistryRootFolder.HK_Local_Machine,
                @"SYSTEM\CurrentControlSet\Control\Print\Environments\Windows NT x86\Drivers\Version-3\" + name, @"Manufacturer");

                // The code treats an empty string as absent, and when both trees have the entry,
                // the x64 manufacturer is the one used.
                if (Installed_x64 != String.Empty)
                {
                    addToPrinterDetails(name, Installed_x64);
                }
                else if (Installed_x86 != string.Empty)
                {
                    addToPrinterDetails(name, Installed_x86);
                }
            }
        }

        private void addToPrinterDetails(string printerName, string manufacturer)
        {
            // The manufacturer must match exactly, case included: "Datacard" sets the second flag,
            // but "DATACARD" changes nothing.
            if (manufacturer == "Magicard Ltd.")
            {
                _PrinterDetails["Is_Magicard_Printer_Installed"] = true;
            }
            else if (manufacturer == "Datacard")
            {
                _PrinterDetails["Is_Datacard_Printer_Installed"] = true;
            }
            else
            {
                if (!_PrinterDetails.ContainsKey("Is_Magicard_Printer_Installed"))
                    _PrinterDetails.Add("Is_Magicard_Printer_Installed", false);
                if (!_PrinterDetails.ContainsKey("Is_Datacard_Printer_Installed"))
                    _PrinterDetails.Add("Is_Datacard_Printer_Installed", false);
            }
        }
    }
}
