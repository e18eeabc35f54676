/*
 * Gathers diagnostic data by asking each provider from the injected factory for its data and
 * collecting the results into one dictionary keyed by each provider's category. Providers run one
 * after another, each awaited before the next starts. A provider that throws is logged and left
 * out, so the result holds only the categories that succeeded.
 */
using Diagnostics.Abstractions;
using NLog;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Diagnostics
{
    public class Analytics
    {
        private readonly ILogger _logger;
        private readonly IAnalyticsDataProviderFactory _analyticsDataProviderFactory;

        public Analytics(IAnalyticsDataProviderFactory analyticsDataProviderFactory) : this(analyticsDataProviderFactory, () => LogManager.GetCurrentClassLogger())
        {
        }

        public Analytics(IAnalyticsDataProviderFactory analyticsDataProviderFactory, Func<ILogger> loggerFactory)
        {
            // The delegate is invoked once, here; the one-argument constructor passes one that
            // returns the NLog logger for this class.
            _logger = loggerFactory.Invoke();
            _analyticsDataProviderFactory = analyticsDataProviderFactory ?? throw new ArgumentNullException(nameof(analyticsDataProviderFactory));
        }

        public async Task<Dictionary<string, object>> GetData()
        {
            Dictionary<string, object> analyticsData = new Dictionary<string, object>();

            _logger.Info("Collecting data for IA Analytics");

            var dataProviders = _analyticsDataProviderFactory.GetAnalyticsDataProviders();

            foreach (var dataProvider in dataProviders)
            {
                _logger.Info("Collecting data for " + dataProvider.Category);
                try
                {
                    var data = await dataProvider.GetData();

                    // If two providers report the same category, Add throws, the catch logs it,
                    // and the data already stored for that category is kept.
                    analyticsData.Add(dataProvider.Category, data);
                }
                catch (Exception ex)
                {
                    _logger.Error("Failed to get data for " + dataProvider.Category + ". Error was " + ex.Message);
                }
            }

            return analyticsData;
        }
    }
}
