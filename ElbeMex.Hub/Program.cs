/*
 * Runs a SignalR hub host from the console until Ctrl+C. Main takes the URL from the first
 * argument or the HubUrl setting and disposes the host when stopped. Before listening, Start sets
 * things up in a fixed order: NLog, a Unity container, the SignalR resolver over that container,
 * then platform and analytics data in the static CentralData. Each of these is therefore in place
 * before the first hub call.
 */
using System;
using System.Configuration;
using System.Threading;
using ExternalServices.Model.Platform;
using ExternalServices.PlatformServices;
using Microsoft.AspNet.SignalR;
using Microsoft.Owin.Hosting;
using NLog;
using Owin;
using Unity;

namespace ElbeMex.HubHost
{
    public static class Program
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public static void Main(string[] args)
        {
            string url = args.Length > 0 ? args[0] : ConfigurationManager.AppSettings["HubUrl"];
            using (Start(url))
            {
                var stop = new ManualResetEventSlim();
                // Setting Cancel keeps Ctrl+C from ending the process, so Wait returns, the using
                // block disposes the host and the stop is logged.
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                Console.WriteLine($"ElbeMex.Hub listening on {url}signalr/{{hub}}/{{method}}; Ctrl+C stops it.");
                stop.Wait();
            }
            Logger.Info("Hub host stopped");
        }

        /// <summary>Configures logging, the container and the resolver, then serves the hubs on <paramref name="url"/>.</summary>
        public static IDisposable Start(string url)
        {
            // A configuration that is already loaded is kept; only when there is none is
            // NLog.config read from the application's base directory.
            if (LogManager.Configuration == null)
                LogManager.Setup().LoadConfigurationFromFile(AppDomain.CurrentDomain.BaseDirectory + "NLog.config");
            var container = BuildContainer();
            // The resolver is assigned before WebApp.Start, so hubs for the very first request are
            // already built through the container.
            GlobalHost.DependencyResolver = new UnityHubResolver(container);
            LoadPlatformData(container);
            // Analytics are gathered synchronously, so startup blocks until the task ends, and an
            // exception from it leaves Start before the host listens.
            CentralData.CentralData.AnalyticsData = Diagnostics.AnalyticsDataMapper.ToAnalyticsData(new Diagnostics.Analytics(new Diagnostics.DefaultAnalyticsDataProviderFactory()).GetData().GetAwaiter().GetResult());
            var host = WebApp.Start(url, app => app.MapSignalR());
            Logger.Info($"Hub host listening on {url}; log file {VALDEREN.Common.Log.LogPath}");
            return host;
        }

        /// <summary>The middlewares found on this machine, as the CMS handlers read them (CentralData.PlatformData).</summary>
        private static void LoadPlatformData(IUnityContainer container)
        {
            // The cast throws InvalidCastException if the container maps IPlatformService to any
            // other class.
            var platformService = (PlatformService)container.Resolve<IPlatformService>();
            // A failed read is only logged; the two flags below are still read from the service
            // and stored.
            if (!platformService.GetAllMiddlewareDetails().IsSuccess)
                Logger.Info("Middleware details could not be read; no OT middleware is assumed.");
            CentralData.CentralData.PlatformData = new PlatformData
            {
                IsAnyOTMiddlewareInstalled = platformService.IsOTMiddlewareInstalled,
                IsLatestOTMiddlewareInstalled = platformService.IsOTLatestMiddlewareVersion
            };
        }

        internal static IUnityContainer BuildContainer()
        {
            var container = new UnityContainer();
            container.RegisterType<ElbeMex.TicketAPI.Interfaces.ITicketApiWrapper, ElbeMex.TicketAPI.TicketApiWrapper>();
            new ElbeMex.CMS.UnityConfiguration().RegisterTypes(container);
            return container;
        }
    }
}
