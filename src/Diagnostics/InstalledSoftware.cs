/*
 * Builds a once-per-process index of installed programs from the machine's 64-bit and 32-bit
 * Uninstall registry keys, keyed by display name, and answers lookups from it. The first lookup
 * enumerates both views under a lock, and every later one returns the cached dictionary, so
 * registry changes made afterwards are not seen. Each entry holds "Version" when a version value
 * exists, and "Is_Installed" = true when an install date is present.
 */
using Microsoft.Win32;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace Diagnostics
{
    public static class InstalledSoftware
    {
        private static readonly object _gate = new object();

        private static readonly string regPath = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
        /// <summary>
        /// Both views are opened when the type is first used; on 32-bit Windows the 64-bit request
        /// falls back to the 32-bit view, so the same key is read twice.
        /// </summary>
        private static readonly RegistryKey _softwareRegistryKey64Bit = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(regPath);
        private static readonly RegistryKey _softwareRegistryKey32Bit = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(regPath);

        private static Dictionary<string, Dictionary<string, object>> _softwareDetails = null;

        private static string[] GetSoftwareNames(RegistryKey key)
        {
            return key.GetSubKeyNames();
        }

        private static Task<Dictionary<string, Dictionary<string, object>>> EnumerateSoftwareDetails()
        {
            return Task.Run(() =>
            {
                // Only one task builds the index; the others wait and then get the filled
                // dictionary.
                lock (_gate)
                {
                    // Check to see if the software details have already been enumerated.
                    if (_softwareDetails == null)
                    {
                        // Enumerate the details.
                        EnumerateSoftwareDetails(_softwareRegistryKey64Bit);
                        // The 64-bit view is read first, so for a name found in both views its
                        // entry is kept, apart from the one name special-cased below.
                        EnumerateSoftwareDetails(_softwareRegistryKey32Bit);
                    }

                    return _softwareDetails;
                }
            });
        }

        private static void EnumerateSoftwareDetails(RegistryKey registryKey)
        {
            if (_softwareDetails == null)
            {
                _softwareDetails = new Dictionary<string, Dictionary<string, object>>();
            }

            foreach (string subKeyName in GetSoftwareNames(registryKey))
            {
                using (RegistryKey subkey = registryKey.OpenSubKey(subKeyName))
                {
                    GetSoftwareDetails(subkey);
                }
            }
        }

        private static void GetSoftwareDetails(RegistryKey subkey)
        {
            var data = new Dictionary<string, object>();

            if (subkey.GetValue("DisplayName") != null)
            {
                string softwareName = (string)subkey.GetValue("DisplayName");
                // Falls back to BundleVersion when DisplayVersion is absent, e.g. BundleVersion
                // "1.2" alone gives Version "1.2"; with neither, no Version key is added.
                string versionNumber = subkey.GetValue("DisplayVersion") != null ? (string)subkey.GetValue("DisplayVersion") : (string)subkey.GetValue("BundleVersion");

                // Entries without InstallDate omit Is_Installed entirely instead of storing false.
                if ((string)subkey.GetValue("InstallDate") != null)
                {
                    data.Add("Is_Installed", true);
                }

                if (versionNumber != null)
                {
                    data.Add("Version", versionNumber);
                }

                if (!_softwareDetails.ContainsKey(softwareName))
                {
                    _softwareDetails.Add(softwareName, data);
                    return;
                }

                // For this one name the entry read last replaces the earlier one, so a 32-bit
                // entry overrides the 64-bit one.
                if(_softwareDetails.ContainsKey(softwareName) && softwareName == "VMware Horizon Client")
                {
                    _softwareDetails.Remove(softwareName);
                    _softwareDetails.Add(softwareName, data);
                }
            }
        }

        public async static Task<Dictionary<string, object>> GetSoftwareDetails(string softwareName)
        {
            Dictionary<string, Dictionary<string, object>> detailsDict = await EnumerateSoftwareDetails();

            if (detailsDict.ContainsKey(softwareName))
            {
                // The cached inner dictionary itself is returned and is shared by all callers.
                return detailsDict[softwareName];
            }
            else
            {
                return new Dictionary<string, object>()
                {
                    { "Is_Installed", false },
                };
            }
        }
    }
}
