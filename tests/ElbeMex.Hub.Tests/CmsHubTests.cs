/*
 * CmsHubHost builds the world that each test class uses. It has a fresh temp folder holding the
 * simulated readers, printers, platform files and CMS seed. It also has a local HTTP PR service
 * answering the origin whitelist, and a running hub reached through HubHost. Call and CallFrom
 * post to a hub method with an Origin header and return the hub's JSON answer, which holds a
 * Result and the Callbacks it sent. InsertCard, AddPrinter and StartCms write the device and CMS
 * files a test needs before it calls the hub, and Dispose takes everything down and deletes the
 * folder. CmsHubTests covers printer selection, card lookups, request validation and the origin
 * check without starting a CMS backend.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using CmsBackend;
using ElbeMex.PR.Client;
using HSWinSCard;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ElbeMex.Hub.Tests
{
    /// <summary>
    /// CmsHub through the host: a PR service answering the whitelist (CMS origins https://*.cms.test) and simulated
    /// readers and printers in a temp folder.
    /// </summary>
    public sealed class CmsHubHost : IDisposable
    {
        /// <summary>
        /// An origin under the whitelisted CMS domain, sent by Call; CallFrom lets a test send any
        /// other origin.
        /// </summary>
        public const string ListedOrigin = "https://hub.cms.test";
        // the whitelist is cached process-wide (017 CorsWhitelist), so every test's PR service serves the same list
        private const string DomainList = WhitelistTests.DomainList;

        private readonly HttpListener _prService;
        private readonly HubHost _host;
        private CmsBackendServer _cms;

        public CmsHubHost()
        {
            // A unique folder per host keeps each test's devices apart. SimulatedDevices.Folder is
            // static, though, so only one host can be live at a time.
            Devices = Path.Combine(Path.GetTempPath(), "cmshub-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Devices);
            SimulatedDevices.Folder = Devices;
            // The PR service listens on a port it picks, and the proxy client is pointed at that
            // port before the hub starts.
            _prService = HubHost.ServePrService(DomainList, out int prPort);
            ProxyClient.PortNumberRange = prPort.ToString();
            _host = HubHost.Start();
        }

        public string Devices { get; }

        public JObject Call(string method, params object[] args) => CallFrom(ListedOrigin, method, args);

        /// <summary>
        /// Posts to the CmsHub hub with the given Origin header; the answer holds the Result and
        /// the Callbacks the hub sent.
        /// </summary>
        public JObject CallFrom(string origin, string method, params object[] args)
            => _host.PostWithHeaders("CmsHub", method, new WebHeaderCollection { ["Origin"] = origin }, args);

        /// <summary>A card in its own reader; uuid null = a blank card, else an authentication certificate CN=uuid.</summary>
        public void InsertCard(string reader, string serial, string uuid, string userPin = "1234", string adminPin = "00000000")
        {
            string dir = Path.Combine(Devices, "readers", reader);
            Directory.CreateDirectory(dir);
            var containers = new JArray();
            // A card with a uuid gets a self-signed certificate file and one Agile AUTHCA
            // container named auth; a blank card gets neither.
            if (uuid != null)
            {
                File.WriteAllText(Path.Combine(dir, "auth.cer"), SelfSignedPem($"O=garradex,OU=People,CN={uuid}"));
                containers.Add(new JObject { ["name"] = "auth", ["applet"] = "Agile", ["certificateType"] = "AUTHCA" });
            }
            // card.json is rewritten on every call. By default the user PIN is 1234 and the admin
            // PIN is 00000000.
            var card = new JObject
            {
                ["atr"] = "3B7D96000080318065B0831148C883009000", ["serialNumber"] = serial, ["cardType"] = "Gemalto",
                ["userPin"] = userPin, ["adminPin"] = adminPin, ["factoryUserPin"] = "0000", ["applets"] = new JArray("Agile"), ["activeApplet"] = "Agile", ["containers"] = containers
            };
            File.WriteAllText(Path.Combine(dir, "card.json"), card.ToString());
        }

        /// <summary>The CMS stand-in over a seed in this folder: the RA's card 0A0A0A01 (uuid 111111111111), the blank card
        /// 0C0C0C03 and the subject's card 0B0B0B02 (uuid 222222222222, SO PIN 24681357, of subjectCardType); with
        /// heldCard, 0E0E0E05 issued to 333333333333. Stopped on Dispose.</summary>
        public CmsBackendServer StartCms(string subjectCardType = "Gemalto", bool heldCard = false)
        {
            string seed = Path.Combine(Devices, "cms.json");
            // The blank card has uuid 0 and no soPin, the other seeded cards have statusId 3, and
            // the certificates list starts empty.
            File.WriteAllText(seed, @"{""devices"":[
                {""serialNumber"":""0A0A0A01"",""uuId"":""111111111111"",""statusId"":3,""smartCardDevicesId"":1,""initialSoPin"":""12345678"",""soPin"":""87654321"",""smartCardType"":""Gemalto""},
                {""serialNumber"":""0C0C0C03"",""uuId"":""0"",""statusId"":1,""smartCardDevicesId"":2,""initialSoPin"":""00000000"",""smartCardType"":""Gemalto""},
                {""serialNumber"":""0B0B0B02"",""uuId"":""222222222222"",""statusId"":3,""smartCardDevicesId"":3,""initialSoPin"":""00000000"",""soPin"":""24681357"",""smartCardType"":""" + subjectCardType + @"""}"
                + (heldCard ? @",{""serialNumber"":""0E0E0E05"",""uuId"":""333333333333"",""statusId"":3,""smartCardDevicesId"":4,""initialSoPin"":""00000000"",""smartCardType"":""Gemalto""}" : "")
                + @"],""certificates"":[]}");
            // Kept in _cms so that Dispose stops it.
            _cms = new CmsBackendServer(seed, false, 0);
            _cms.Start();
            return _cms;
        }

        public string AddPrinter(string name, int cardsInHopper)
        {
            string dir = Path.Combine(Devices, "printers", name);
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, "printer.json");
            // Every printer added here is a READY SP35 with no card inside; tests rewrite
            // printer.json afterwards for other states.
            File.WriteAllText(file, new JObject { ["driver"] = "SP35", ["status"] = "READY", ["cardsInHopper"] = cardsInHopper, ["cardInPrinter"] = false }.ToString());
            return file;
        }

        internal static string SelfSignedPem(string dn, int daysLeft = 30)
        {
            // Uses a 1024-bit key. The DER bytes are wrapped in PEM armor with base64 line breaks,
            // which the tests strip again when they read the file back.
            byte[] der = HubHost.SelfSigned(dn, daysLeft, 1024, out _).GetEncoded();
            return "-----BEGIN CERTIFICATE-----\n" + Convert.ToBase64String(der, Base64FormattingOptions.InsertLineBreaks) + "\n-----END CERTIFICATE-----\n";
        }

        public void Dispose()
        {
            // The servers stop and the static folder is cleared before the folder is deleted, so
            // the next host starts from an empty world.
            _cms?.Dispose();
            _host.Dispose();
            _prService.Close();
            SimulatedDevices.Folder = null;
            Directory.Delete(Devices, true);
        }
    }

    public class CmsHubTests : IDisposable
    {
        private readonly CmsHubHost _hub = new CmsHubHost();

        public void Dispose() => _hub.Dispose();

        /// <summary>
        /// Returns the Args of the last callback with the given method; Last throws when the hub
        /// sent none, which fails the test.
        /// </summary>
        private static JToken[] Callback(JObject answer, string method)
            => answer["Callbacks"].Where(c => (string)c["Method"] == method).Select(c => c["Args"]).Last().ToArray();

        // the final message: in the result, or (for the card-details methods) in the last callback
        private static string Message(JObject answer)
            => answer["Result"]["Data"] is JObject data ? (string)data["Message"] : (string)answer["Callbacks"].Last()["Args"][0];

        [Fact]
        public void GetPrinterListAsyncSendsThePrinters()
        {
            _hub.AddPrinter("SP35-A", 5);
            var answer = _hub.Call("GetPrinterListAsync");
            Assert.True((bool)answer["Result"]["IsSuccess"]);
            // The one ready printer, listed as a JSON array string.
            Assert.Equal("[\"SP35-A\"]", (string)Callback(answer, "ReceivePrintersList")[0]);
        }

        [Fact]
        public void FeedAndEjectMoveACardThroughTheSelectedPrinter()
        {
            string printer = _hub.AddPrinter("SP35-A", 5);
            // The printer is selected first, and the feed below then goes through it.
            Assert.Equal("INF1011:SUCCESS", (string)Callback(_hub.Call("SetPrinterDetails", "SP35-A"), "SetPrinterDetailsResponse")[0]);

            var feed = _hub.Call("FeedSmartcardInPrinter");
            Assert.Equal("INF1011:SUCCESS", (string)Callback(feed, "FeedSmartCardInPrinterResponse")[0]);
            var state = JObject.Parse(File.ReadAllText(printer));
            // A feed takes one card from the hopper of five and leaves it in the printer; the
            // eject below clears cardInPrinter.
            Assert.Equal(4, (int)state["cardsInHopper"]);
            Assert.True((bool)state["cardInPrinter"]);

            Assert.True((bool)_hub.Call("EjectCardFromPrinter")["Result"]["IsSuccess"]);
            Assert.False((bool)JObject.Parse(File.ReadAllText(printer))["cardInPrinter"]);
        }

        [Fact]
        public void SetPrinterDetailsRefusesAPrinterThatIsNotThere()
        {
            // SP35-B has no folder under printers, so it cannot be chosen.
            var answer = _hub.Call("SetPrinterDetailsForIssueAndPrint", "SP35-B");
            Assert.StartsWith("ERR5014", (string)Callback(answer, "SetPrinterDetailsForIssueAndPrintResponse")[0]);
        }

        [Fact]
        public void GetSubjectCardDetailsNamesTheOtherCard()
        {
            _hub.InsertCard("Reader RA", "0A0A0A01", "111111111111");
            _hub.InsertCard("Reader Subject", "0B0B0B02", "222222222222");
            // The argument is the RA's uuid, so the hub answers with the other card, formatted as
            // serial-uuid.
            var answer = _hub.Call("GetSubjectCardDetails", "111111111111");
            Assert.True((bool)answer["Result"]["IsSuccess"]);
            Assert.Equal("0B0B0B02-222222222222", (string)Callback(answer, "SubjectSmartCardDetailsFromCardResponse")[0]);
        }

        [Fact]
        public void SelfServiceGetSerialNumberReadsTheOnlyCard()
        {
            // The reader is named plain Reader, and it holds the only card present.
            _hub.InsertCard("Reader", "0B0B0B02", "222222222222");
            var answer = _hub.Call("SelfServiceGetSerialNumber");
            Assert.Equal("0B0B0B02", (string)answer["Result"]["Data"]["SubjectCardSerialNo"]);
            var final = Callback(answer, "SelfServiceAppletStatusResponse");
            Assert.Equal("SUCCESS", (string)final[1]);
            string pem = File.ReadAllText(Path.Combine(_hub.Devices, "readers", "Reader", "auth.cer"));
            // The fifth argument is the auth certificate's base64 body on one line: the PEM armor
            // lines are dropped and the remaining lines joined.
            Assert.Equal(string.Concat(pem.Split('\n').Where(l => !l.StartsWith("-----")).Select(l => l.Trim())), (string)final[4]);
        }

        [Fact]
        public void SelfServiceVerifyPinChecksThePinOnTheSubjectCard()
        {
            // The card's user PIN is set to the PIN that the request sends.
            _hub.InsertCard("Reader", "0B0B0B02", "222222222222", "135790");
            var answer = _hub.Call("SelfServiceVerifyPin", new { SubjectUuid = "222222222222", UserPin = "135790" });
            Assert.True((bool)answer["Result"]["IsSuccess"]);
            Assert.Equal("SUCCESS", (string)Callback(answer, "SmartCardIntrAppletStatusResponce")[1]);
        }

        // the failing field's rule answers before any card is looked at; the complete request (last row) gets as far
        // as the cards, of which there are none
        [Theory]
        [InlineData("IssueSmartcard", @"{""FirstName"":null}", "ERR5022")]
        [InlineData("CancelSmartcard", @"{""LifeCycleId"":""2000"",""IamRequestNum"":""17""}", "ERR5022")]
        [InlineData("UnlockSmartcard", @"{""LifeCycleId"":""3000"",""NewUserPin"":""12345a""}", "ERR5022")]
        [InlineData("RenewByRA", @"{""LifeCycleId"":""4000"",""IssuanceType"":5}", "ERR5022")]
        [InlineData("GetSubjectDataForManageSmartcard", @"{""LifeCycleId"":""6500"",""SubjectUuid"":"""",""RaRoleDn"":null}", "ERR5022")]
        [InlineData("SelfServiceVerifyPin", @"{""UserPin"":""12""}", "ERR5027")]
        [InlineData("SelfServiceUnlock", @"{""LifeCycleId"":""3100"",""NewUserPin"":""12""}", "ERR1011")]
        [InlineData("IssueSmartcard", @"{}", "ERR5000")]
        public void RequestValidatorsAnswerWithTheirMessage(string method, string change, string expected)
        {
            // A complete request. CodeBase names a local address with no CMS behind it, since no
            // CMS backend is started in this class.
            var request = JObject.FromObject(new
            {
                UserUuid = "111111111111", SubjectUuid = "222222222222", SsoTicket = "ticket", SessionId = "session",
                CodeBase = "http://127.0.0.1:9/", RaRoleDn = "cn=ra", LifeCycleId = "1000", FirstName = "Ann",
                LastName = "Lee", UserPin = "246810", NewUserPin = "135790", SubjectCardSerialNo = "0B0B0B02", IssuanceType = 3
            });
            // MergeNullValueHandling.Merge lets a null in the change replace a default, which the
            // FirstName and RaRoleDn rows need.
            request.Merge(JObject.Parse(change), new JsonMergeSettings { MergeNullValueHandling = MergeNullValueHandling.Merge });
            var answer = _hub.Call(method, request);
            Assert.False((bool)answer["Result"]["IsSuccess"]);
            Assert.StartsWith(expected + ":", Message(answer));
        }

        // which cards the providers take: RA and unknown subject (GetSubjectCardDetails), subject only
        // (SelfServiceVerifyPin), the only card (SelfServiceGetSerialNumber)
        [Theory]
        [InlineData("GetSubjectCardDetails", "subject blank", "ERR5017")]
        [InlineData("GetSubjectCardDetails", "ra", "ERR5000")]
        [InlineData("SelfServiceVerifyPin", "ra subject", "ERR5045")]
        [InlineData("SelfServiceVerifyPin", "ra", "ERR5001")]
        [InlineData("SelfServiceGetSerialNumber", "blank", "ERR1000")]
        public void ProvidersTakeTheCardsTheOperationNeeds(string method, string cards, string expected)
        {
            // Each word names a reader: "ra" holds the RA's card, "subject" holds the subject's
            // card 0B0B0B02, and any other word holds the blank card 0C0C0C03.
            foreach (string card in cards.Split(' '))
                _hub.InsertCard("Reader " + card, card == "ra" ? "0A0A0A01" : card == "subject" ? "0B0B0B02" : "0C0C0C03",
                    card == "ra" ? "111111111111" : card == "subject" ? "222222222222" : null);
            // GetSubjectCardDetails gets the RA's uuid, SelfServiceVerifyPin gets a request
            // carrying InsertCard's default PIN, and SelfServiceGetSerialNumber gets no argument.
            object[] args = method == "GetSubjectCardDetails" ? new object[] { "111111111111" }
                : method == "SelfServiceVerifyPin" ? new object[] { new { SubjectUuid = "222222222222", UserPin = "1234" } }
                : new object[0];
            var answer = _hub.Call(method, args);
            Assert.False((bool)answer["Result"]["IsSuccess"]);
            Assert.StartsWith(expected + ":", Message(answer));
        }

        [Fact]
        public void AnUnlistedOriginIsRefused()
        {
            _hub.AddPrinter("SP35-A", 5);
            // The call comes from an origin outside the whitelist.
            var answer = _hub.CallFrom("https://elsewhere.test", "GetPrinterListAsync");
            Assert.False((bool)answer["Result"]["IsSuccess"]);
            Assert.StartsWith("ERR5022", (string)answer["Result"]["Data"]["Message"]);
            // No printer list is sent back to the unlisted origin.
            Assert.DoesNotContain(answer["Callbacks"], c => (string)c["Method"] == "ReceivePrintersList");
        }
    }
}
