/*
 * Reports which browsers are present, and their versions, by reading registry entries through the
 * injected adapter, plus one direct read of the current user's Uninstall key. The first two
 * entries store an executable path, so their version is read from that file. The Internet Explorer
 * and Edge entries store the version itself. The last browser is looked for in two places, per
 * machine and per user, and reported under a single name. Results build up in the instance's
 * public dictionary as "Is_<name>_Installed" and "<name>_Version" pairs, which GetData returns.
 */
using Diagnostics.Abstractions;
using Diagnostics.Enums;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Diagnostics.Providers
{
    public class BrowserAnalyticsDataProvider : IAnalyticsDataProvider
    {
        private readonly IRegistryAdapter _registryAdapter;
        /// <summary>
        /// Filled by addToBrowserDetails during GetData and returned as-is, so it stays with this
        /// instance across calls.
        /// </summary>
        public Dictionary<string, object> _browserDetails = new Dictionary<string, object>();
        public string _regPath = "";

        public BrowserAnalyticsDataProvider(IRegistryAdapter registryAdapter)
        {
            _registryAdapter = registryAdapter ?? throw new ArgumentNullException(nameof(registryAdapter));
        }

        public string Category => "Browser";

        public Task<Dictionary<string, object>> GetData()
        {
            //Get the current user's uninstall subkey name for opera
            var operaSubkey = getOperaSubKeyName();

            //Initialise dictionary with the browser as the key the regsiter path and reg key to query registy for browser details
            var registrySubKeyBrowsers = new Dictionary<string, SubkeyAndKey>()
            {
                { "Chrome", new SubkeyAndKey(){SubKey="SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\App Paths\\chrome.exe", Key=""} },
                { "Firefox", new SubkeyAndKey(){SubKey ="SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\App Paths\\firefox.exe", Key=""} },
                { "Internet_Explorer", new SubkeyAndKey(){ SubKey = "SOFTWARE\\Microsoft\\Internet Explorer", Key = "svcUpdateVersion" } },
                { "Microsoft_Edge", new SubkeyAndKey(){SubKey="SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\Microsoft Edge", Key="DisplayVersion" } },
                { "OperaCU", new SubkeyAndKey(){SubKey=("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\"+operaSubkey), Key="DisplayVersion" } },
                { "OperaLM", new SubkeyAndKey(){SubKey="SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\App Paths\\opera.exe", Key=""} },
            };

            foreach (var browser in registrySubKeyBrowsers.Keys)
            {
                // Value name "" reads the App Paths entry's default value, which holds the
                // executable's full path.
                if (browser == "Chrome" | browser == "Firefox") //The browser is Chrome or Firefox and the queried registry value will be its location
                {
                    var regPath = _registryAdapter.GetRegistryValue(RegistryRootFolder.HK_Local_Machine, registrySubKeyBrowsers[browser].SubKey, registrySubKeyBrowsers[browser].Key);
                    addToBrowserDetails(browser, regPath, true);
                    continue;
                }
                if (browser != "OperaLM" & browser != "OperaCU") // If the browser isnt Chrome or Firefox or Opera then this if statement is for Internet Explorer and Edge
                {
                    var regPath = _registryAdapter.GetRegistryValue(RegistryRootFolder.HK_Local_Machine, registrySubKeyBrowsers[browser].SubKey, registrySubKeyBrowsers[browser].Key);
                    addToBrowserDetails(browser, regPath, false);
                    continue;
                }
                // The machine-wide entry's path is read from HKLM with its quotes trimmed, so the
                // file can be opened for its version; an empty result adds nothing.
                if (browser == "OperaLM") //this will be the location of the path. The Opera registry file exists in 2 locations depending on user/machine installation of Opera
                {
                    var regPath = _registryAdapter.GetRegistryValue(RegistryRootFolder.HK_Local_Machine, registrySubKeyBrowsers[browser].SubKey, registrySubKeyBrowsers[browser].Key).Trim('\"');
                    if (regPath != String.Empty)
                    {
                        addToBrowserDetails("Opera", regPath, true);
                    }
                }
                // The per-user entry is read from HKCU, and its DisplayVersion is used directly as
                // the version; an empty result adds nothing.
                if (browser == "OperaCU") //this will be the Opera version number
                {
                    var regPath = _registryAdapter.GetRegistryValue(RegistryRootFolder.HK_Current_User, registrySubKeyBrowsers[browser].SubKey, registrySubKeyBrowsers[browser].Key);
                    if (regPath != String.Empty)
                    {
                        addToBrowserDetails("Opera", regPath, false);
                    }
                }
            }
            return Task.FromResult(_browserDetails);
        }

        public string getOperaSubKeyName()
        {
            // When the current user's Uninstall key is missing, the null-conditional below yields
            // an empty name list.
            using var RegKeyForUser = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\uninstall");

            string[] folders = RegKeyForUser?.GetSubKeyNames() ?? new string[0];

            var operaSubkey = "";

            foreach (var subkey in folders)
            {
                // Every subkey name containing the search text is appended, so one match gives
                // that name and no match gives "".
                if (subkey.Contains("Opera"))
                {
                    operaSubkey = operaSubkey + subkey;
                }
            }
            return operaSubkey;
        }

        private void addToBrowserDetails(string browserName, string path, bool getFileVersion)
        {
            // An empty path records the browser as not installed and adds no version key.
            if (path == String.Empty)
            {
                _browserDetails.Add("Is_" + browserName + "_Installed", false);
                return;
            }
            // Example: a path such as C:\App\x.exe gives Is_<name>_Installed = true and
            // <name>_Version read from the file, or "n/a" when the file cannot be read.
            if (path != String.Empty & getFileVersion)
            {
                var browserVersion = GetFileVersion(path);

                _browserDetails.Add("Is_" + browserName + "_Installed", true);
                _browserDetails.Add(browserName + "_Version", browserVersion);
                return;
            }
            else // this will be for Opera AND IE and Edge
            {
                // Here the registry value already is the version, so "11.0" is stored as-is.
                var browserVersion = path;
                _browserDetails.Add("Is_" + browserName + "_Installed", true);
                _browserDetails.Add(browserName + "_Version", browserVersion);
                return;
            }
        }

        private static string GetFileVersion(string fileName)
        {
            try
            {
                return System.Diagnostics.FileVersionInfo.GetVersionInfo(fileName).FileVersion;
            }
            catch
            {
                // Any failure reading the file, such as a missing file or a bad path, is reported
                // as "n/a" instead of being thrown.
                return "n/a";
            }
        }

        private class SubkeyAndKey
        {
            public string SubKey { get; set; }
            public string Key { get; set; }
        }
    }
}
