/*
 * Entry point that picks a free port from a configured list, builds a web host that requires
 * Windows authentication, and runs it either as a Windows service or as a console app. In service
 * mode the pipe IPC server and the startup helpers are hooked to the hosting service's lifecycle
 * events; in console mode the same handlers are called directly around a blocking run. The host's
 * service provider is stored on CORSPolicyAccessor before the run, so that the CORS timer can
 * resolve the accessor. Startup failures are logged and not rethrown, so Main returns normally.
 */
using System.Diagnostics.CodeAnalysis;
using System;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Collections.Generic;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.HttpSys;
using VALDEREN.PR.Core;
using VALDEREN.PR.Core.Model;
using VALDEREN.PR.Exceptions;
using VALDEREN.PR.Hosting;
using System.Threading;
using NLog;

namespace VALDEREN.PR.Api
{
    [ExcludeFromCodeCoverage]
    public class Program
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private static ServiceEvent _serviceEvent = new ServiceEvent();
        private static StartUpEventsHelper _startUpEventsHelper = new StartUpEventsHelper();
        /// <summary>
        /// Passed by ref to PipeInitializer before its Token is read for the console run, so the
        /// instance used may be one that PipeInitializer supplies.
        /// </summary>
        private static CancellationTokenSource _cancelToken = new CancellationTokenSource();

        public static void Main(string[] args)
        {
            try
            {
                AppDomain.CurrentDomain.UnhandledException += (s, e) => Logger.Error(e);
                Logger.Info($"Starting the service");

                // Runs as a service unless a debugger is attached or the console argument is
                // present.
                bool isService = !Debugger.IsAttached && !args.Contains(Resource.ArgsForConsole);

                Logger.Info($"Get the portnumber for port redirection service");
                int portNumber = GetServicePortNumber();

                string? url = string.Format(Resource.BaseURL, Convert.ToString(portNumber));
                Logger.Info($"Setting up the webhost builder");
                var webHost = new WebHostBuilder()
                    .UseHttpSysOrKestrel()
                    .UseStartup<Startup>()
                    .UseHttpSysOrKestrel(options =>
                    {
                        // NTLM or Negotiate with anonymous access turned off means every request
                        // must authenticate, which is what gives GetPortDetails a user name.
                        options.Authentication.Schemes = AuthenticationSchemes.NTLM | AuthenticationSchemes.Negotiate;
                        options.Authentication.AllowAnonymous = false;
                        options.MaxAccepts = 100;
                        options.MaxConnections = 1000;
                        options.RequestQueueLimit = 1000;
                    })
                .UseUrls(url)
                .Build();

                Logger.Info($"Setting up the hosting service");
                // ServiceBase exists only on Windows; the console run goes without it.
                var hostingService = isService ? new HostingService(webHost) : null;
                if (isService)
                {
                hostingService.Starting += _serviceEvent.CreatePipeIPCServer;
                hostingService.Started += _serviceEvent.ServiceStarted;
                hostingService.Started += _startUpEventsHelper.ServiceStarted;
                hostingService.Stopping += _serviceEvent.ServiceStopping;
                hostingService.Stopped += _serviceEvent.ServiceStopped;
                }
                // Must be assigned before the run starts: the timer that ServiceStarted launches
                // resolves the accessor from this provider about one second later.
                CORSPolicyAccessor.serviceProvider = webHost.Services;

                if (isService)
                {
                    Logger.Info($"Running as service...");
                    webHost.RunAsService(hostingService);
                    Logger.Info($"service terminated.");
                }
                else
                {
                    Logger.Info($"Running as command line application...");
                    // Console mode calls the startup helper and the pipe server directly; the
                    // sender argument is a bare object.
                    _startUpEventsHelper.ServiceStarted(new object());
                    PipeInitializer.SeedCancellationToken(ref _cancelToken);
                    _serviceEvent.CreatePipeIPCServer(webHost);
                    // Blocks until the token is cancelled or the host shuts down, and only then
                    // are the stopping and stopped handlers called.
                    webHost.RunAsync(_cancelToken.Token).GetAwaiter().GetResult();
                    _serviceEvent.ServiceStopping(webHost);
                    _serviceEvent.ServiceStopped(webHost);
                    Logger.Info($"console terminated.");
                }
            }
            catch (FaultException fex)
            {
                Logger.Error("Code=" + fex.Code + " Message=" + fex.Message);
            }
            catch (Exception ex)
            {
                Logger.Error("Main - Service failed to start due to : " + ex.Message + ".");
            }
        }

        private static List<int> GetServicePortNumberList()
        {
            // A non-empty user setting from the app config overrides the built-in range.
            string? portNumberRange = Resource.ServicePortNumberRange;
            string userConfiguredPortRange = ConfigurationManager.AppSettings.Get(Resource.UserConfiguredPortRangeKey);

            string portList = string.Empty;

            if (string.IsNullOrEmpty(userConfiguredPortRange))
            {
                portList = portNumberRange;
            }
            else
            {
                portList = userConfiguredPortRange;
            }

            // Worked example: "8080, 8081,8080" gives [8080, 8081], since surrounding spaces are
            // accepted and duplicates are dropped. An empty or non-numeric entry, such as the
            // trailing one in "8080,", throws FormatException, which GetServicePortNumber turns
            // into PR10012.
            return portList.Split(',').Select(x => Convert.ToInt32(x)).Distinct().ToList();
        }

        private static int GetServicePortNumber()
        {
            int portNumber = 0;
            try
            {
                // FirstOrDefault returns 0 when every listed port is already assigned, so 0 stands
                // for "no free port" and leads to PR10011.
                portNumber = GetServicePortNumberList().FirstOrDefault(x => !InteropServices.CheckPortNumberAssigned(x));

                if (portNumber == 0)
                {
                    FaultException faultException = new()
                    {
                        Code = "PR10011",
                        Message = ExceptionMessages.PR10011
                    };

                    // Main catches this fault and logs its code and message, so the service then
                    // does not start.
                    throw faultException;
                }
            }
            catch (FormatException)
            {
                FaultException faultException = new()
                {
                    Code = "PR10012",
                    Message = ExceptionMessages.PR10012
                };

                throw faultException;
            }
            catch
            {
                // Errors other than format errors are rethrown unchanged.
                throw;
            }

            return portNumber;
        }
    }
}
