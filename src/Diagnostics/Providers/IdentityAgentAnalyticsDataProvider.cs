/*
 * Reads five configuration values from a fixed HKLM key through the injected registry adapter and
 * returns them as strings under fixed output names. Each value is looked up first under the
 * WOW6432Node path, then under the native path, and is "" when neither has it.
 */
using Diagnostics.Abstractions;
using Diagnostics.Enums;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Diagnostics.Providers
{
    public class IdentityAgentAnalyticsDataProvider : IAnalyticsDataProvider
    {
        private readonly IRegistryAdapter _registryAdapter;

        public string Category => "IA_Configuration";

        public IdentityAgentAnalyticsDataProvider(IRegistryAdapter registryAdapter)
        {
            _registryAdapter = registryAdapter ?? throw new ArgumentNullException(nameof(registryAdapter));
        }

        public Task<Dictionary<string, object>> GetData()
        {
            var Details = new Dictionary<string, object>();

            // The adapter reads HKLM in the process's default view, while the WOW6432Node path
            // names the 32-bit view explicitly, so trying both covers either registry view.
            var key64Bit = "Software\\WOW6432Node\\TELVAZA\\Identity Agent";
            var key32Bit = "Software\\TELVAZA\\Identity Agent";

            Details.Add("PersistenceMode", GetAttributesValue(key64Bit, key32Bit, "SessionLockPersistence_Enabled"));
            Details.Add("CardHealingEnabled", GetAttributesValue(key64Bit, key32Bit, "CardHealingEnabled"));
            Details.Add("CardRemovalCheck", GetAttributesValue(key64Bit, key32Bit, "CardRemovalCheck"));
            Details.Add("EnhancedNormalMode", GetAttributesValue(key64Bit, key32Bit, "EnhancedNormalMode"));
            Details.Add("MobilityPersistence", GetAttributesValue(key64Bit, key32Bit, "MobilityPersistence_Available"));

            return Task.FromResult(Details);
        }

        private string GetAttributesValue(string key64Bit, string key32Bit, string modeKey)
        {
            var attributeValue = _registryAdapter.GetRegistryValue(RegistryRootFolder.HK_Local_Machine, key64Bit, modeKey);
            // A value that is present but empty also falls through to the second path, because the
            // adapter returns "" in both cases.
            if (attributeValue == string.Empty)
            {
                attributeValue = _registryAdapter.GetRegistryValue(RegistryRootFolder.HK_Local_Machine, key32Bit, modeKey);
            }
            return attributeValue;
        }
    }
}
