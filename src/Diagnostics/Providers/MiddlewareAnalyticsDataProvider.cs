/*
 * Builds a two-part middleware report from the installed-software index. One part is the index
 * entry for a fixed display name. The other records which of three known builds is installed,
 * keyed SR1, SR5 and SR8, by matching the exact version string of the 64-bit or 32-bit install.
 */
using Diagnostics.Abstractions;
using Diagnostics.Enums;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Diagnostics.Providers
{
    public class MiddlewareAnalyticsDataProvider : IAnalyticsDataProvider
    {
        private readonly IRegistryAdapter _registryAdapter;

        public MiddlewareAnalyticsDataProvider(IRegistryAdapter registryAdapter)
        {
            _registryAdapter = registryAdapter ?? throw new ArgumentNullException(nameof(registryAdapter));
        }

        public string Category => "Middleware";

        public async Task<Dictionary<string, object>> GetData()
        {
            var middlewareDetails = new Dictionary<string, object>();
            var SR1 = new Dictionary<string, object>();
            var SR5 = new Dictionary<string, object>();
            var SR8 = new Dictionary<string, object>();

            // All three lookups read the same cached index, so at most the first one in the
            // process touches the registry.
            var SR_64 = await InstalledSoftware.GetSoftwareDetails("AWP 5.2.0 (64-bit)");
            var SR_32 = await InstalledSoftware.GetSoftwareDetails("AWP 5.2.0 (32-bit)");

            // The 64-bit entry is checked first; when it has a Version, the 32-bit entry is
            // ignored, even if that version matches none of the three.
            if (SR_64.ContainsKey("Version"))
            {
                if (SR_64["Version"].ToString() == "5.2.0.287")
                {
                    SR5.Add("Is_Installed", true);
                    SR8.Add("Is_Installed", false);
                    SR1.Add("Is_Installed", false);
                }
                else if (SR_64["Version"].ToString() == "5.2.0.237")
                {
                    SR1.Add("Is_Installed", true);
                    SR8.Add("Is_Installed", false);
                    SR5.Add("Is_Installed", false);
                }
                else if (SR_64["Version"].ToString() == "5.2.0.300")
                {
                    SR8.Add("Is_Installed", true);
                    SR1.Add("Is_Installed", false);
                    SR5.Add("Is_Installed", false);
                }
            }
            else if (SR_32.ContainsKey("Version"))
            {
                if (SR_32["Version"].ToString() == "5.2.0.287")
                {
                    SR5.Add("Is_Installed", true);
                    SR1.Add("Is_Installed", false);
                    SR8.Add("Is_Installed", false);
                }
                else if (SR_32["Version"].ToString() == "5.2.0.237")
                {
                    SR1.Add("Is_Installed", true);
                    SR5.Add("Is_Installed", false);
                    SR8.Add("Is_Installed", false);
                }
                else if (SR_32["Version"].ToString() == "5.2.0.300")
                {
                    SR8.Add("Is_Installed", true);
                    SR1.Add("Is_Installed", false);
                    SR5.Add("Is_Installed", false);
                }
            }
            else
            {
                // With no version in either entry, all three builds are reported false.
                SR8.Add("Is_Installed", false);
                SR5.Add("Is_Installed", false);
                SR1.Add("Is_Installed", false);
            }

            // A version matching none of the three leaves all three dictionaries empty, with no
            // Is_Installed key.
            var oberthur = new Dictionary<string, object>()
            {
                { "SR1", SR1 },
                { "SR5", SR5 },
                { "SR8", SR8 }
            };

            middlewareDetails.Add("Gemalto", await InstalledSoftware.GetSoftwareDetails("Classic Client"));
            middlewareDetails.Add("Oberthur", oberthur);

            return middlewareDetails;
        }
    }
}
