/*
 * Supplies the set of diagnostic data providers to run together.
 */
using System.Collections.Generic;

namespace Diagnostics.Abstractions
{
    public interface IAnalyticsDataProviderFactory
    {
        IEnumerable<IAnalyticsDataProvider> GetAnalyticsDataProviders();
    }
}
