/*
 * Checks that GetPortNumber maps the user named in a Basic authorization header to the listening
 * port of that user's hub host, and that faults come back as a code and a message. A Perl script
 * is run through a symlink named after the hub host process, so it looks like the hub. The script
 * prints its port and user, and the test waits for that line before querying a fresh TestWebHost.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;

namespace VALDEREN.PR.Api.Tests
{
    public class PortNumberTests
    {
        // Stands in for a user's hub host: a process named ElbeMex.Hub (perl under that name), in a session of its
        // own, run as "nobody" when the tests run as root, listening on a port it prints with its user's name.
        private const string HubStandIn = @"use POSIX; use Socket;
            POSIX::setsid() > 0 or die 'setsid';
            if ($< == 0) { my ($uid, $gid) = (getpwnam('nobody'))[2, 3]; $( = $) = $gid; $< = $> = $uid; }
            socket(S, PF_INET, SOCK_STREAM, 0) or die; bind(S, pack_sockaddr_in(0, inet_aton('127.0.0.1'))) or die;
            listen(S, 5) or die; my ($port) = unpack_sockaddr_in(getsockname(S));
            $| = 1; print $port . ' ' . getpwuid($<) . qq(\n); <STDIN>;";

        /// <summary>
        /// The header carries the user name with an empty password ("user:"), and a null user sends
        /// no header. Faults also come back with status 200, in the body's faultException.
        /// </summary>
        private static async Task<JsonElement> GetPortNumber(int port, string user)
        {
            using var client = new HttpClient();
            var request = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{port}/PRS/GetPortNumber");
            if (user != null)
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":")));
            }
            var answer = await client.SendAsync(request);
            Assert.Equal(200, (int)answer.StatusCode);
            return JsonDocument.Parse(await answer.Content.ReadAsStringAsync()).RootElement;
        }

        [Fact]
        public async Task UserGetsThePortOfTheirHubHost()
        {
            string folder = Directory.CreateTempSubdirectory("prs-hub-").FullName;
            string hub = Path.Combine(folder, Core.Resource.CredentialsManagerProcessName);
            // On Linux, a process's name comes from the file name it is started through, so
            // running perl through this link gives it the hub host's name.
            File.CreateSymbolicLink(hub, "/usr/bin/perl");
            var start = new ProcessStartInfo(hub) { RedirectStandardInput = true, RedirectStandardOutput = true };
            start.ArgumentList.Add("-e");
            start.ArgumentList.Add(HubStandIn);
            using var hubHost = Process.Start(start);
            try
            {
                // Reading this line waits until the script is listening. It yields the port and
                // the user name, which is "nobody" when the tests run as root.
                string[] portAndUser = hubHost.StandardOutput.ReadLine().Split(' ');
                int port = TestWebHost.FreePort();
                using var webHost = TestWebHost.Start(port);

                var answer = await GetPortNumber(port, portAndUser[1]);

                Assert.Equal(JsonValueKind.Null, answer.GetProperty("faultException").ValueKind);
                // On success faultException is null, and portData equals the port the script
                // printed.
                Assert.Equal(int.Parse(portAndUser[0]), answer.GetProperty("portData").GetInt32());
            }
            finally
            {
                // Closing standard input ends the script's <STDIN> read so it exits before its
                // folder is deleted.
                hubHost.StandardInput.Close();
                hubHost.WaitForExit(5000);
                Directory.Delete(folder, true);
            }
        }

        [Theory]
        [InlineData(null, "PR30008")]
        [InlineData("no-such-user", "PR30007")]
        public async Task FaultsComeBackAsCodeAndMessage(string user, string code)
        {
            int port = TestWebHost.FreePort();
            using var webHost = TestWebHost.Start(port);

            var fault = (await GetPortNumber(port, user)).GetProperty("faultException");

            Assert.Equal(code, fault.GetProperty("code").GetString());
            Assert.False(string.IsNullOrEmpty(fault.GetProperty("message").GetString()));
        }
    }
}
