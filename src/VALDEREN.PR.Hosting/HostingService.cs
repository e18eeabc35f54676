using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using VALDEREN.PR.Exceptions;
using System.Diagnostics.CodeAnalysis;
using System.ServiceProcess;
using ILogger = NLog.ILogger;
using LogManager = NLog.LogManager;

namespace VALDEREN.PR.Hosting
{

    [ExcludeFromCodeCoverage]
    public class HostingService : ServiceBase
    {
        public delegate void ServiceEvents(object Sender);

        public event ServiceEvents? Starting;

        public event ServiceEvents? Started;

        public delegate void SessionChange(SessionChangeDescription sessionChangeReason);

        public event SessionChange? SessionChanged;

        public event ServiceEvents? Stopping;

        public event ServiceEvents? Stopped;

        public HostingService(IWebHost host)
        {
            // Without this, ServiceBase does not deliver session change notifications.
            CanHandleSessionChangeEvent = true;
            _webHost = host ?? throw new System.ArgumentNullException(Messages.AssignNullToHost);
        }

        private readonly IWebHost? _webHost;

        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        // Flag used to differentiate between a host shutdown initiated by the SCM
        // and a host shutdown which is initiated from the ApplicationStopping callback.
        public bool IsServiceStopping { get; set; }

        protected sealed override void OnStart(string[] args)
        {
            Logger.Info(InfoMessages.StartPRService);

            // Any start failure stops the service, so OnStop disposes the host and raises Stopping
            // and Stopped, then the error is rethrown so the start counts as failed.
            try
            {
                Starting?.Invoke(this);

                // Start the host
                _webHost?.Start();

                // When the application is stopping, stop the service.
                _webHost?.Services?.GetRequiredService<IHostApplicationLifetime>()?
                    .ApplicationStopping.Register(() =>
                    {
                        // ApplicationStopping also fires when OnStop stops the host; the flag
                        // keeps that path from calling Stop again, so only a shutdown begun by the
                        // host itself stops the service.
                        if (!IsServiceStopping)
                        {
                            Stop();
                        }
                    });

                Started?.Invoke(this);
            }

            catch { Stop(); throw; }
        }

        protected sealed override void OnStop()
        {
            Logger.Info(InfoMessages.StopPRService);

            // Flag that the service is stopping to avoid calling WebHost.StopAsync
            // on the wrong thread.
            IsServiceStopping = true;

            // StopAsync is awaited synchronously so the host has shut down before OnStop returns.
            try
            {
                // Notify subscribers
                Stopping?.Invoke(this);

                // Stop the WebHost.StopAsync
                _webHost?.StopAsync()?.GetAwaiter().GetResult();
            }

            catch { throw; }
            finally
            {
                // Runs even when StopAsync throws; Stopped is raised after disposal, so handlers
                // must not use the host.
                _webHost?.Dispose();

                // Notify subscribers
                Stopped?.Invoke(this);
            }
        }
    }
}
