/*
 * Keeps the CORS policy's origin list refreshed on a timer unless the allow-all-origins switch is
 * on. The first refresh fires one second after start. Each run stops the timer, clears the cached
 * domain URLs, and writes the fresh list into the policy through the accessor resolved from
 * Program's stored service provider. It then restarts the timer at the configured interval in
 * minutes, also after a failure.
 */
using System.Diagnostics.CodeAnalysis;
using VALDEREN.PR.Api.Helpers;
using System;
using System.Timers;
using NLog;
using VALDEREN.Common;

namespace VALDEREN.PR.Api
{
    public class StartUpEventsHelper
    {
        /// <summary>
        /// Static and shared by all instances; each ServiceStarted call adds another Elapsed
        /// handler to it.
        /// </summary>
        private static System.Timers.Timer _timer = new System.Timers.Timer();
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        [ExcludeFromCodeCoverage]
        public void ServiceStarted(object sender)
        {
            if (Convert.ToBoolean(Resource.AllowAllOrigin))
            {
                Logger.Info("PRS is configured to respond to all the domains.");
            }
            else
            {
                _timer.Elapsed += RunTimer;
                _timer.Interval = 1000;
                _timer.Start();
            }
        }

        private void RunTimer(object source, ElapsedEventArgs e)
        {
            // Stopping first keeps further ticks from firing while this refresh runs; the timer is
            // restarted only by ReconfigureTimer.
            _timer.Stop();

            try
            {
                CORSPolicyAccessor.IsOriginUpdating = true;
                var corsPolicyAccessor = CORSPolicyAccessor.GetInstance();
                Logger.Info("Getting the domain urls for the CORS");
                // The cache entry is removed before DomainURLList is read below.
                ClearCache();
                // A null DomainURLList skips Split and passes null, so AddOrigin throws; the catch
                // logs it and still reschedules the timer.
                corsPolicyAccessor.AddOrigin(Resource.CorsPolicyName, CORSHelper.DomainURLList?.Split(','));
                ReconfigureTimer();
                Logger.Info("CORS policy is updated.");
            }
            catch (Exception ex)
            {
                Logger.Error("RunTimer method failed due to exception : " + ex.Message + ".");
                ReconfigureTimer();
            }
            finally
            {
                // The flag is cleared here on both paths, even though AddOrigin also clears its
                // own.
                CORSPolicyAccessor.IsOriginUpdating = false;
            }
        }

        private void ClearCache()
        {
            CacheManager.Remove(Resource.CachedDomainURLs);
        }

        private void ReconfigureTimer()
        {
            // Worked example: an interval setting of "5" gives 5 * 60 * 1000 = 300000 ms between
            // refreshes.
            _timer.Interval = FetchWhiteListInterval() * 60 * 1000;
            _timer.Start();
        }

        private static int FetchWhiteListInterval()
        {
            return Convert.ToInt32(Resource.FetchWhiteListInterval);
        }
    }
}
