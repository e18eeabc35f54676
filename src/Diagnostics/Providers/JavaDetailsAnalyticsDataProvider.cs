/*
 * Reports the Java runtime version from the CurrentVersion value under the JavaSoft key in HKLM,
 * trying the WOW6432Node path first and the native path second through the injected registry
 * adapter.
 */
using Diagnostics.Abstractions;
using Diagnostics.Enums;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Diagnostics.Providers
{
    public class JavaDetailsAnalyticsDataProvider : IAnalyticsDataProvider
    {
        private readonly IRegistryAdapter _registryAdapter;

        public JavaDetailsAnalyticsDataProvider(IRegistryAdapter registryAdapter)
        {
            _registryAdapter = registryAdapter ?? throw new ArgumentNullException(nameof(registryAdapter));
        }

        public string Category => "JavaDetails";

        public Task<Dictionary<string, object>> GetData()
        {
            var Details = new Dictionary<string, object>();

            var key64Bit = "Software\\Wow6432Node\\JavaSoft\\Java Runtime Environment";
            var key32Bit = "Software\\JavaSoft\\Java Runtime Environment";

            var currentVersion = GetAttributesValue(key64Bit, key32Bit, "CurrentVersion");
            // Drops the first two characters: "1.8" gives "Java 8" and "11" gives "Java "; a value
            // shorter than two characters gives "".
            Details.Add("JRE_Version", currentVersion?.Length >= 2 ? "Java " + currentVersion.Substring(2) : string.Empty);

            return Task.FromResult(Details);
        }

        private string GetAttributesValue(string key64Bit, string key32Bit, string modeKey)
        {
            try
            {
                var attributeValue = _registryAdapter.GetRegistryValue(RegistryRootFolder.HK_Local_Machine, key64Bit, modeKey);
                // An empty string from the adapter means the key or value is missing, so the
                // native path is tried next.
                if (attributeValue == string.Empty)
                {
                    attributeValue = _registryAdapter.GetRegistryValue(RegistryRootFolder.HK_Local_Machine, key32Bit, modeKey);
                }
                return attributeValue;
            }
            catch
            {
                throw;
            }
        }
    }
}
