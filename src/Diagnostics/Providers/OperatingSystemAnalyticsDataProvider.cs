/*
 * Reports the operating system's name, architecture, build and display version as one dictionary.
 * Name, architecture and build come from the injected management adapter, while the version is
 * read directly from the Windows registry, so only that value bypasses the adapter. GetData runs
 * the whole collection on a thread-pool task. SessionTypeAnalyticsDataProvider also builds this
 * class and blocks on its result to decide whether the OS is a server edition.
 */
using Diagnostics.Abstractions;
using Diagnostics.Resources;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Diagnostics.Providers
{
    public class OperatingSystemAnalyticsDataProvider : IAnalyticsDataProvider
    {
        private IWindowsManagementAdapter _windowsManagementAdapter;
        public OperatingSystemAnalyticsDataProvider(IWindowsManagementAdapter windowsManagementAdapter)
        {
            _windowsManagementAdapter = windowsManagementAdapter ?? throw new ArgumentNullException(nameof(windowsManagementAdapter));

        }
        public string Category => Constants.Value_OperatingSystem;

        public Task<Dictionary<string,object>> GetData()
        {
            // Task.Run moves the blocking adapter and registry calls off the caller's thread.
            return Task.Run(() => { return GetOSDetails(); });
        }

        private Dictionary<string, object> GetOSDetails()
        {
            try
            {
                Dictionary<string, object> data = new Dictionary<string, object>
                {
                    { Constants.PropertyName_Name, GetOSName() },
                    { Constants.PropertyName_Architecture, _windowsManagementAdapter.GetManagementValue(Constants.Management_OSArch) },
                    { Constants.PropertyName_Build, _windowsManagementAdapter.GetManagementValue(Constants.ManagementOS_Build) },
                    { Constants.PropertyName_Version, Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", 
                        "DisplayVersion", "").ToString() }
                };

                return data;
            }
            catch
            {
                throw;
            }
        }

        private string GetOSName()
        {
            try
            {
                // Only the text before the first '|' is kept, e.g. "A|B|C" gives "A", and a value
                // without '|' is returned whole.
                var nameParts = _windowsManagementAdapter.GetManagementValue(Constants.ManagementOS_Name).Split('|');

                if (nameParts != null && nameParts.Length > 0)
                    return nameParts[0];
                else
                    return string.Empty;
            }
            catch
            {
                throw;
            }
        }
    }
}
