/*
 * Reads one value from the Windows registry, given a root hive, a subkey path and a value name,
 * and returns it as text. A missing root, subkey or value yields an empty string, so callers test
 * for emptiness rather than null; exceptions are rethrown unchanged.
 */
using Diagnostics.Abstractions;
using Diagnostics.Enums;
using Microsoft.Win32;

namespace Diagnostics
{
    public class AnalyticsRegistryAdapter : IRegistryAdapter
    {
        public string GetRegistryValue(RegistryRootFolder rootFolder, string subKey, string key)
        {
            try
            {
                switch (rootFolder)
                {
                    case RegistryRootFolder.HK_Classes_Root:
                        return GetValue(Registry.ClassesRoot, subKey, key);
                    case RegistryRootFolder.HK_Current_Config:
                        return GetValue(Registry.CurrentConfig, subKey, key);
                    case RegistryRootFolder.HK_Current_User:
                        return GetValue(Registry.CurrentUser, subKey, key);
                    case RegistryRootFolder.HK_Local_Machine:
                        return GetValue(Registry.LocalMachine, subKey, key);
                    case RegistryRootFolder.HK_Users:
                        return GetValue(Registry.Users, subKey, key);
                    // Enum values outside the five listed hives give an empty string rather than
                    // an error.
                    default:
                        return string.Empty;
                }
            }
            catch
            {
                throw;
            }
        }

        private string GetValue(RegistryKey root, string subkey, string key)
        {
            try
            {
                // OpenSubKey opens read-only and returns null when the path is absent; the using
                // block closes the handle on every return.
                using (var registryKey = root.OpenSubKey(subkey))
                {
                    if (registryKey != null)
                    {
                        registryKey.GetValueNames();
                        // The empty-string default covers a missing value; a value name of ""
                        // reads the subkey's default value, and non-string data such as a DWORD 1
                        // comes back as "1".
                        return registryKey.GetValue(key, string.Empty).ToString();
                    }

                    return string.Empty;
                }
            }
            catch
            {
                throw;
            }
        }
    }
}
