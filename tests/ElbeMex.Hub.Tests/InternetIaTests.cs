extern alias ia;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Diagnostics;
using Diagnostics.Abstractions;
using Diagnostics.Enums;
using Diagnostics.Providers;
using ElbeMex.CMS;
using ElbeMex.InternetIA;
using ElbeMex.InternetIA.Responses;
using ElbeMex.PR.Client;
using ElbeMex.Whitelist;
using Newtonsoft.Json.Linq;
using PipeMethodCalls;
using PipeMethodCalls.NetJson;
using Xunit;

namespace ElbeMex.Hub.Tests
{
    /// <summary>InternetIaHub in the hub host, a PR service listing https://ia.test for INTERNETIA, and the Identity Agent
    /// stand-in on the user's pipe CIAAPipe_&lt;user&gt;&lt;session&gt; (one pipe: these tests run one after another).
    /// The whitelist is cached process-wide: it is emptied before and after.</summary>
    [Collection("CorsWhitelist")]
    public class InternetIaHubTests : IDisposable
    {
        private const string Listed = "https://ia.test";
        private const string DomainList = @"{""imApplications"":[{""id"":""INTERNETIA"",""domains"":[{""url"":""https://ia.test"",""isActive"":true}]}],""isAllowOrigin"":false}";
        private readonly string _devices = Path.Combine(Path.GetTempPath(), "ia-tests-" + Guid.NewGuid().ToString("N"));
        private readonly HttpListener _prService;
        private readonly CancellationTokenSource _stopAgent = new CancellationTokenSource();
        private readonly HubHost _host;

        public InternetIaHubTests()
        {
            _prService = HubHost.ServePrService(DomainList, out int prPort);
            ProxyClient.PortNumberRange = prPort.ToString();
            // Emptied before the host starts, so the hub fetches this test's list from this PR
            // service instead of a list cached by an earlier test.
            ForgetWhitelist();
            _host = HubHost.Start();
        }

        public void Dispose()
        {
            // The agent stops first, then the host, then the PR service. The whitelist is emptied
            // again so later tests refetch it.
            _stopAgent.Cancel();
            _host.Dispose();
            _prService.Close();
            ForgetWhitelist();
            if (Directory.Exists(_devices)) Directory.Delete(_devices, true);
        }

        private static void ForgetWhitelist()
        {
            foreach (var key in new[] { "CMS", "TicketAPI", "SIGNING", "INTERNETIA" }) CacheManager.Remove(key);
        }

        private JToken Call(string origin, string method, params object[] args) =>
            _host.PostWithHeaders("InternetIaHub", method, new WebHeaderCollection { ["Origin"] = origin }, args)["Result"];

        [Fact]
        public void SignChallengeFromAListedOriginIsSignedWithTheCardKeyAndCarriesAnalytics()
        {
            var certificate = InsertCard("Reader 1", "555000111222");
            // The card is already in the folder the agent serves before the call is made.
            var agent = ia::IdentityAgent.Program.Serve(_devices, _stopAgent.Token);

            var result = Call(Listed, "SignChallenge", "challenge-42");

            Assert.True((bool)result["IsSuccess"], (string)result["ErrorDescription"]);
            Assert.Equal("555000111222", (string)result["Uuid"]);
            Assert.Equal("challenge-42", (string)result["Challenge"]);
            // Checks an RSA PKCS#1 v1.5 signature over SHA-256 of the UTF-8 challenge against the
            // card certificate's public key.
            Assert.True(certificate.GetRSAPublicKey().VerifyData(Encoding.UTF8.GetBytes("challenge-42"),
                Convert.FromBase64String((string)result["SignedChallenge"]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            Assert.Equal("Reader 1", (string)result["AnalyticsData"]["CardDetails"]["CardReader"]);
            Assert.Equal("Gemalto", (string)result["AnalyticsData"]["CardDetails"]["CardType"]);
            Assert.NotNull(result["AnalyticsData"]["Printers"] as JObject); // collected at start (Diagnostics)
            Assert.Equal("", (string)result["AnalyticsData"]["JavaDetails"]["JRE_Version"]);     // no Java here
            Assert.False((bool)result["AnalyticsData"]["Browser"]["Is_Chrome_Installed"]);      // nor this user's uninstall key
            // Serve keeps running in its task, so a fault inside it shows only here.
            Assert.False(agent.IsFaulted, agent.Exception?.ToString());
        }

        public static IEnumerable<object[]> Refusals => new[]
        {
            new object[] { "https://other.test", false, true, ErrorCodes.ERR_ACCESS_DENIED },
            new object[] { Listed, true, true, ErrorCodes.ERR_CMS_INPROGRESS },
            new object[] { Listed, false, false, ErrorCodes.ERR_NO_IA } // after CmsTimeAllowedForIAConnectAttempt = 1 s (App.config)
        };

        [Theory]
        [MemberData(nameof(Refusals))]
        public void SignChallengeIsRefused(string origin, bool cmsOperationRunning, bool agentRunning, uint errorCode)
        {
            InsertCard("Reader 1", "555000111222");
            if (agentRunning) ia::IdentityAgent.Program.Serve(_devices, _stopAgent.Token);
            // InProgressStateData is static. The finally resets it so a failing assert leaves no
            // operation marked as running.
            CmsHub.InProgressStateData["operationInProgress"] = cmsOperationRunning;
            var watch = Stopwatch.StartNew();
            try
            {
                var result = Call(origin, "SignChallenge", "challenge-42");

                Assert.False((bool)result["IsSuccess"]);
                Assert.Equal(errorCode, (uint)result["ErrorCode"]);
                Assert.Null((string)result["SignedChallenge"]);
                // With no agent, the hub waits out the 1 s connect allowance first. The range 900
                // to 5000 ms leaves room for slack.
                if (!agentRunning) Assert.InRange(watch.ElapsedMilliseconds, 900, 5000);
            }
            finally
            {
                CmsHub.InProgressStateData["operationInProgress"] = false;
            }
        }

        [Fact]
        public async Task ASecondSignChallengeWhileOneRunsIsRefused()
        {
            using (var held = new HeldSigner())
            {
                var agent = Task.Run(async () =>
                {
                    // Serves the agent's pipe name with held, so the first call blocks inside
                    // SignChallenge.
                    using (var server = new PipeServer<IServerSigner>(new NetJsonPipeSerializer(), ia::IdentityAgent.Program.PipeName, () => held))
                    {
                        await server.WaitForConnectionAsync(_stopAgent.Token);
                        await server.WaitForRemotePipeCloseAsync(_stopAgent.Token);
                    }
                });
                var first = Task.Run(() => Call(Listed, "SignChallenge", "first"));
                // Waits until the first call is inside the agent, so the second call surely
                // overlaps it.
                Assert.True(held.Called.Wait(10000), "the first call did not reach the Identity Agent");

                var second = Call(Listed, "SignChallenge", "second");
                // Released only after the second call has answered.
                held.Release.Set();

                Assert.Equal(ErrorCodes.ERR_SIGNCHALLENGE_INPROGRESS, (uint)second["ErrorCode"]);
                Assert.True((bool)(await first)["IsSuccess"]);
                await agent;
            }
        }

        /// <summary>An Identity Agent that answers once the test lets it.</summary>
        private sealed class HeldSigner : IServerSigner, IDisposable
        {
            public readonly ManualResetEventSlim Called = new ManualResetEventSlim();
            public readonly ManualResetEventSlim Release = new ManualResetEventSlim();

            public IaSignChallengeResponse SignChallenge(string challenge)
            {
                Called.Set();
                // Waits at most 10 s, so a test that never releases still ends.
                Release.Wait(10000);
                return new IaSignChallengeResponse { IsSuccess = true, Challenge = challenge, SignedChallenge = "signed" };
            }

            public void Dispose()
            {
                Called.Dispose();
                Release.Dispose();
            }
        }

        // A card in a simulated reader: card.json naming its AUTHCA container, the container's key and certificate.
        private X509Certificate2 InsertCard(string reader, string uuid)
        {
            var folder = Path.Combine(_devices, "readers", reader);
            Directory.CreateDirectory(folder);
            var container = $"spine_auth_{uuid}_20260101000000";
            // card.json names the container as AUTHCA. WriteKeyContainer writes the key and
            // certificate files under the same name.
            File.WriteAllText(Path.Combine(folder, "card.json"),
                "{\"atr\":\"3B7D96\",\"serialNumber\":\"0A1B2C3D\",\"cardTypeName\":null,\"cardType\":\"Gemalto\",\"containers\":[{\"name\":\"" + container + "\",\"certificateType\":\"AUTHCA\"}]}");

            // With daysLeft 1, the certificate is valid from 30 days ago to tomorrow.
            return HubHost.WriteKeyContainer(folder, container, $"CN={uuid},OU=People,O=garradex", 1);
        }
    }

    public class AnalyticsTests
    {
        [Fact]
        public async Task AnalyticsLeavesOutAProviderThatFailsAndMapsTheRest()
        {
            var providers = new IAnalyticsDataProvider[]
            {
                new OperatingSystemAnalyticsDataProvider(new WmiAsOnMono()),
                new PrinterAnalyticsDataProvider(new MagicardRegistry())
            };

            // The OS provider throws from WmiAsOnMono, so Analytics must drop its entry and keep
            // the printers' entry.
            var data = await new Analytics(new Factory(providers)).GetData();
            var analytics = AnalyticsDataMapper.ToAnalyticsData(data);

            // Only Printers: the failing provider leaves no key behind.
            Assert.Equal(new[] { "Printers" }, data.Keys.ToArray());
            // A missing key maps to null rather than to an empty object.
            Assert.Null(analytics.OperatingSystem);
            Assert.True(analytics.Printers.Is_Magicard_Printer_Installed);
            Assert.False(analytics.Printers.Is_Datacard_Printer_Installed);
        }

        private class Factory : IAnalyticsDataProviderFactory
        {
            private readonly IEnumerable<IAnalyticsDataProvider> _providers;
            public Factory(IEnumerable<IAnalyticsDataProvider> providers) => _providers = providers;
            public IEnumerable<IAnalyticsDataProvider> GetAnalyticsDataProviders() => _providers;
        }

        private class WmiAsOnMono : IWindowsManagementAdapter
        {
            public string GetManagementValue(string key) => throw new NotImplementedException();
        }

        private class MagicardRegistry : IRegistryAdapter
        {
            public string GetRegistryValue(RegistryRootFolder rootFolder, string subKey, string key) =>
                subKey.EndsWith(@"Windows x64\Drivers\Version-3\Magicard 300 (V2)") ? "Magicard Ltd." : string.Empty;
        }
    }
}
