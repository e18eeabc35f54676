/*
 * Tests the PR API's ActiveDomainList endpoint, the refresh of allowed CORS origins from the
 * domain-list file, the retry timer after a failed refresh, and the localhost-only filter. Each
 * web test starts a TestWebHost on a free port and writes the domain list through
 * DomainListOperations before making requests. NamedAsHubHost renames this process through Linux's
 * /proc/self/comm, so the endpoint's caller check sees the hub host's name, and it restores the
 * old name when disposed. StartUpEventsHelper's timer and the cache are static and shared between
 * tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using VALDEREN.PR.Api.Filters;
using VALDEREN.PR.Core;
using Xunit;

namespace VALDEREN.PR.Api.Tests
{
    /// <summary>Gives this test process the hub host's process name while it lives (it stands in for the hub host).</summary>
    internal sealed class NamedAsHubHost : IDisposable
    {
        /// <summary>
        /// Read and trimmed of its trailing newline so that Dispose can write back exactly the
        /// previous name.
        /// </summary>
        private readonly string _name = File.ReadAllText("/proc/self/comm").Trim();

        /// <summary>
        /// The kernel keeps at most 15 bytes of a name written here.
        /// </summary>
        public NamedAsHubHost() => File.WriteAllText("/proc/self/comm", Core.Resource.CredentialsManagerProcessName);

        public void Dispose() => File.WriteAllText("/proc/self/comm", _name);
    }

    public class DomainListTests
    {
        [Fact]
        public async Task ActiveDomainListAnswersTheHubHostAndRefusesOthers()
        {
            int port = TestWebHost.FreePort();
            using var webHost = TestWebHost.Start(port);
            new DomainListOperations().Write(@"[{""id"":""CMS"",""domains"":[{""url"":""https://cms.example.test"",""isActive"":true}]},
                {""id"":""SIGNING"",""domains"":[{""url"":""https://sign.example.test"",""isActive"":true}]}]");
            // The cached URLs are removed so the endpoint reads the file that was just written.
            VALDEREN.Common.CacheManager.Remove(Resource.CachedDomainURLs);
            using var client = new HttpClient();
            string url = $"http://127.0.0.1:{port}/PRS/ActiveDomainList";

            // Before the rename, the same local request is refused with 403; inside the using
            // block it succeeds.
            Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync(url)).StatusCode);

            using (new NamedAsHubHost())
            {
                var answer = await client.GetAsync(url);
                Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
                using var json = JsonDocument.Parse(await answer.Content.ReadAsStringAsync());
                Assert.False(json.RootElement.GetProperty("isAllowOrigin").GetBoolean());
                var ids = json.RootElement.GetProperty("imApplications").EnumerateArray().Select(a => a.GetProperty("id").GetString());
                // The ids come back in the file's order, under camelCase property names.
                Assert.Equal(new[] { "CMS", "SIGNING" }, ids);
            }
        }

        [Fact]
        public async Task OriginsAreRefreshedFromTheDomainListFile()
        {
            int port = TestWebHost.FreePort();
            using var webHost = TestWebHost.Start(port);
            new DomainListOperations().Write(@"[{""id"":""CMS"",""domains"":[{""url"":""https://*.wild.example.test"",""isActive"":true},
                {""url"":""https://off.example.test"",""isActive"":false}]}]");
            // Starting the service schedules the refresh; its first run comes about a second
            // later.
            new StartUpEventsHelper().ServiceStarted(new object());

            using var client = new HttpClient();
            async Task<string> AllowedOrigin(string origin)
            {
                var preflight = new HttpRequestMessage(HttpMethod.Options, $"http://127.0.0.1:{port}/PRS/GetPortNumber");
                preflight.Headers.Add("Origin", origin);
                preflight.Headers.Add("Access-Control-Request-Method", "GET");
                var answer = await client.SendAsync(preflight);
                // A missing Access-Control-Allow-Origin header comes back as null, meaning the
                // origin was not allowed.
                return answer.Headers.TryGetValues("Access-Control-Allow-Origin", out var values) ? values.Single() : null;
            }

            string allowed = null;
            // The refresh is asynchronous, so the test polls up to 50 times at 100 ms intervals,
            // about five seconds, until the wildcard origin is allowed.
            for (int i = 0; i < 50 && allowed == null; i++)
            {
                await Task.Delay(100);
                allowed = await AllowedOrigin("https://app.wild.example.test");
            }
            Assert.Equal("https://app.wild.example.test", allowed);
            // An origin listed only as inactive, and one not listed at all, both get no allow
            // header.
            Assert.Null(await AllowedOrigin("https://off.example.test"));
            Assert.Null(await AllowedOrigin("https://elsewhere.example.test"));
        }

        [Fact]
        public async Task ARefreshThatFailsIsTriedAgainAfterTheInterval()
        {
            using var webHost = TestWebHost.Start(TestWebHost.FreePort());
            new DomainListOperations().Write("not a domain list");
            new StartUpEventsHelper().ServiceStarted(new object());
            // The private static timer is read by reflection, since its state is the only visible
            // result of a failed refresh.
            var timer = (System.Timers.Timer)typeof(StartUpEventsHelper).GetField("_timer", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

            await Task.Delay(2500);   // the first refresh, a second after the start, fails
            Assert.True(timer.Enabled);
            // After the failure the timer stays enabled at 3,600,000 ms, one hour, so the refresh
            // is tried again.
            Assert.Equal(60 * 60 * 1000, timer.Interval);
        }

        [Theory]
        [InlineData("127.0.0.1", false)]
        [InlineData("192.0.2.7", true)]
        public void RestrictToLocalhostRefusesOtherMachines(string remoteAddress, bool refused)
        {
            var http = new DefaultHttpContext();
            http.Connection.RemoteIpAddress = IPAddress.Parse(remoteAddress);
            var context = new ActionExecutingContext(new ActionContext(http, new RouteData(), new ActionDescriptor()),
                new List<IFilterMetadata>(), new Dictionary<string, object>(), null);

            new RestrictToLocalhostAttribute().OnActionExecuting(context);

            Assert.Equal(refused, context.Result is StatusCodeResult { StatusCode: StatusCodes.Status403Forbidden });
        }
    }
}
