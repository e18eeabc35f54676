/*
 * Checks that the whitelist client reads a PR service's camelCase domain list and splits it into
 * per-hub origin lists. Each test starts a local listener that serves DomainList on a port it
 * chooses. ProxyClient.PortNumberRange and CacheManager are static, so the constructor clears
 * cached lists and every test sets the port range before calling the client.
 */
using System;
using System.Linq;
using System.Net;
using ElbeMex.PR.Client;
using ElbeMex.Whitelist;
using Xunit;

namespace ElbeMex.Hub.Tests
{
    /// <summary>The whitelist client against a PR service answering as ASP.NET Core does (camelCase JSON).</summary>
    public class WhitelistTests : IDisposable
    {
        /// <summary>
        /// Three applications: cms has one active and one inactive URL, SIGNING has one active URL,
        /// and INTERNETIA has none. The lowercase "cms" id must still feed CmsWhitelist.
        /// </summary>
        internal const string DomainList = @"{""imApplications"":[
            {""id"":""cms"",""modifiedDate"":""2024-01-01"",""domains"":[{""url"":""https://*.cms.test"",""isActive"":true},{""url"":""https://old.cms.test"",""isActive"":false}]},
            {""id"":""SIGNING"",""domains"":[{""url"":""https://sign.test"",""isActive"":true}]},
            {""id"":""INTERNETIA"",""domains"":[]}],""isAllowOrigin"":false}";

        private readonly HttpListener _prService;
        private readonly int _prPort;

        public WhitelistTests()
        {
            // Cleared so that lists cached by other tests are not read in place of DomainList.
            foreach (var key in new[] { "CMS", "TicketAPI", "SIGNING", "INTERNETIA" }) CacheManager.Remove(key); // other hub tests' lists
            // The listener's port comes back through the out argument and is used to build each
            // test's port range.
            _prService = HubHost.ServePrService(DomainList, out _prPort);
        }

        public void Dispose() => _prService.Close();

        [Fact]
        public void ProxyClientFindsThePrServiceOnItsPortRange()
        {
            // A free port with nothing listening comes first, so the client must pass over it and
            // get its answer from the second port.
            ProxyClient.PortNumberRange = $"{HubHost.FreePort()},{_prPort}";
            var list = ProxyClient.GetActiveDomainList();
            Assert.False(list.IsAllowOrigin);
            Assert.Equal(new[] { "cms", "SIGNING", "INTERNETIA" }, list.IMApplications.Select(a => a.ID));
            Assert.Equal(new[] { true, false }, list.IMApplications[0].Domains.Select(d => d.IsActive));
            Assert.Equal("https://sign.test", list.IMApplications[1].Domains[0].URL);
        }

        [Fact]
        public void ProxyClientFailsWhenNoPortAnswers()
        {
            // With only an unanswered port in the range, the client must throw
            // InvalidOperationException.
            ProxyClient.PortNumberRange = HubHost.FreePort().ToString();
            Assert.Throws<InvalidOperationException>(() => ProxyClient.GetActiveDomainList());
        }

        [Fact]
        public void CorsWhitelistGivesEachHubItsActiveOrigins()
        {
            ProxyClient.PortNumberRange = _prPort.ToString();
            var whitelist = new CorsWhitelist();
            // Only active URLs are kept: old.cms.test is dropped, and INTERNETIA's empty list
            // gives an empty whitelist.
            Assert.Equal(new[] { "https://*.cms.test" }, whitelist.CmsWhitelist);
            Assert.Equal(new[] { "https://sign.test" }, whitelist.SigningWhitelist);
            Assert.Empty(whitelist.InternetIAWhitelist);
            Assert.Empty(whitelist.Whitelist);
            Assert.False(whitelist.IsAllowAllOrigin);
        }
    }
}
