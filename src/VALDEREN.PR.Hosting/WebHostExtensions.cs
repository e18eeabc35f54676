/*
 * Runs a web host as a Windows service through ServiceBase.Run, which blocks until the service
 * stops.
 */
using Microsoft.AspNetCore.Hosting;
using System.Diagnostics.CodeAnalysis;
using System.ServiceProcess;

namespace VALDEREN.PR.Hosting
{
    [ExcludeFromCodeCoverage]
    public static class WebHostExtensions
    {
        public static void RunAsService(this IWebHost webHost)
        {
            ServiceBase.Run(new HostingService(webHost));
        }

        /// <summary>
        /// Takes a prebuilt HostingService, so event handlers can be attached before it runs.
        /// </summary>
        public static void RunAsService(this IWebHost webHost, HostingService hostingService)
        {
            ServiceBase.Run(hostingService);
        }
    }
}
