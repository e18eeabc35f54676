/*
 * Tests how the service picks its port and that its web host answers. PickPort writes a port list
 * into the test executable's appSettings, refreshes that section, then calls Program's private
 * GetServicePortNumber by reflection, so each call reads only its own list. TestWebHost moves the
 * domain-list file into a new temp folder before any host starts, then starts a host on a port
 * that was unused a moment before.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using VALDEREN.PR.Api;
using VALDEREN.PR.Core;
using VALDEREN.PR.Exceptions;
using Xunit;

// The service keeps static state (domain-list file, CORS timer, pipe manager): one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VALDEREN.PR.Api.Tests
{
    /// <summary>Starts the PR web host as Program does (Kestrel off Windows, the real Startup) on a free loopback port.</summary>
    internal static class TestWebHost
    {
        /// <summary>
        /// A uniquely named temp directory, created once per test run and shared by every host
        /// started here.
        /// </summary>
        private static readonly string Folder = Directory.CreateTempSubdirectory("prs-tests-").FullName;

        static TestWebHost()
        {
            // The static constructor runs before any member of TestWebHost is used, so no host
            // writes the domain list to its normal path.
            PortRedirectionFileStream.DomainListFilePath = Path.Combine(Folder, "DomainList.dat");
        }

        public static string DomainListFile => PortRedirectionFileStream.DomainListFilePath;

        public static int FreePort()
        {
            // Port 0 asks the OS for any unused port; nothing reserves it after Stop, so a caller
            // binds it again soon after.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static IWebHost Start(int port)
        {
            var webHost = new WebHostBuilder().UseHttpSysOrKestrel().UseStartup<Startup>()
                .UseUrls($"http://127.0.0.1:{port}/").Build();
            webHost.Start();
            // The field is static, so each new host replaces the provider set by the previous one.
            CORSPolicyAccessor.serviceProvider = webHost.Services;
            return webHost;
        }
    }

    public class PortPickTests
    {
        private static int PickPort(string portList)
        {
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            // Removing first leaves only the new list under the key.
            config.AppSettings.Settings.Remove(Resource.UserConfiguredPortRangeKey);
            config.AppSettings.Settings.Add(Resource.UserConfiguredPortRangeKey, portList);
            config.Save(ConfigurationSaveMode.Modified);
            // Without the refresh, the cached appSettings would still hold the previous test's
            // list.
            ConfigurationManager.RefreshSection("appSettings");
            var pick = typeof(Program).GetMethod("GetServicePortNumber", BindingFlags.NonPublic | BindingFlags.Static);
            try
            {
                return (int)pick.Invoke(null, null);
            }
            catch (TargetInvocationException ex)
            {
                // Rethrowing the inner exception lets tests assert on FaultException rather than
                // the reflection wrapper.
                throw ex.InnerException;
            }
        }

        [Fact]
        public void PortInUseIsSkipped()
        {
            var taken = new TcpListener(IPAddress.Loopback, 0);
            taken.Start();
            try
            {
                int takenPort = ((IPEndPoint)taken.LocalEndpoint).Port;
                int freePort = TestWebHost.FreePort();
                // With "takenPort,freePort", the first port is still bound by the listener, so the
                // second one must be returned.
                Assert.Equal(freePort, PickPort($"{takenPort},{freePort}"));
            }
            finally
            {
                taken.Stop();
            }
        }

        [Fact]
        public void MalformedPortListGivesPR10012()
        {
            // "abc" is not a number, so the whole list is rejected.
            var fault = Assert.Throws<FaultException>(() => PickPort("18801,abc"));
            Assert.Equal("PR10012", fault.Code);
        }

        [Fact]
        public async Task ConnectPRServiceAnswers200()
        {
            int port = TestWebHost.FreePort();
            // Disposing stops the host when the test ends, before the next test starts another.
            using var webHost = TestWebHost.Start(port);
            using var client = new HttpClient();
            var answer = await client.GetAsync($"http://127.0.0.1:{port}/PRS/ConnectPRService");
            Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
            Assert.Equal("Listening...", await answer.Content.ReadAsStringAsync());
        }
    }
}
