/*
 * Builds the fixed, ordered list of providers that the analytics collector walks. Each call
 * creates new adapters and providers; the four registry-based providers share one registry
 * adapter, and every installed-software lookup reads the same process-wide cache.
 */
using Diagnostics.Abstractions;
using Diagnostics.Providers;
using System.Collections.Generic;

namespace Diagnostics
{
    public class DefaultAnalyticsDataProviderFactory : IAnalyticsDataProviderFactory
    {
        public IEnumerable<IAnalyticsDataProvider> GetAnalyticsDataProviders()
        {
            var windowsManagementAdapter = new WindowsManagementAdapter();
            var registryAdapter = new AnalyticsRegistryAdapter();
            var user32Adapter = new User32Adapter();

            // List order is the order in which the collector queries and logs them; the two
            // providers built from a display name get that name, with spaces turned into
            // underscores, as their category.
            return new List<IAnalyticsDataProvider>()
            {
                new OperatingSystemAnalyticsDataProvider(windowsManagementAdapter),
                new InstalledSoftwareAnalyticsDataProvider("GARRADEX Credential Management"),
                new InstalledSoftwareAnalyticsDataProvider("VMware Horizon Client"),

                new PrinterAnalyticsDataProvider(registryAdapter),

                new MiddlewareAnalyticsDataProvider(registryAdapter),
                new CardServiceAnalyticsDataProvider(),
                new BrowserAnalyticsDataProvider(registryAdapter),

                new CMSFileAnalyticsDataProvider(),

                new SessionTypeAnalyticsDataProvider(user32Adapter),
                new JavaDetailsAnalyticsDataProvider(registryAdapter),
            };
        }
    }
}
