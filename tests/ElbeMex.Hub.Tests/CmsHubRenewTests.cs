/*
 * Tests renewal through CmsHub on a card first issued through the hub, with the seeded card
 * 0B0B0B02 typed by the StartCms argument. IssueCard issues the blank card 0C0C0C03 with two
 * applets. A renew test then records the card's containers and calls a renew method, and
 * AssertRenewed compares the card's files, the CMS certificate records and the device record
 * against that old list. The self-service tests remove the RA reader and write a platform ia.json
 * file that the hub reads and updates; Ia builds its contents. The Collection attribute keeps this
 * class from running in parallel with the others sharing the simulated device folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using CmsBackend;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ElbeMex.Hub.Tests
{
    /// <summary>CmsHub renewal (RA and self service) over a card issued through the hub, the CMS stand-in and the platform stand-in.</summary>
    [Collection("SimulatedDevices")]
    public class CmsHubRenewTests : IDisposable
    {
        private const string RaUuid = "111111111111";
        private const string SubjectUuid = "222222222222";
        private readonly CmsHubHost _hub = new CmsHubHost();
        private readonly CmsBackendServer _cms;

        public CmsHubRenewTests()
        {
            // The card type given here applies only to the seeded card 0B0B0B02, which the
            // refused-renewal theory uses.
            _cms = _hub.StartCms("Oberthur");
        }

        public void Dispose() => _hub.Dispose(); // stops the CMS stand-in too

        private string Reader(string name) => Path.Combine(_hub.Devices, "readers", name);

        private string Platform(string file) => Path.Combine(_hub.Devices, "platform", file);

        private JObject Card() => JObject.Parse(File.ReadAllText(Path.Combine(Reader("Reader Subject"), "card.json")));

        /// <summary>
        /// Each container is written as applet/name and sorted, so lists taken before and after a
        /// renewal compare directly with each other and with CertificatesWithStatus.
        /// </summary>
        private string[] Containers() => Card()["containers"].Select(c => c["applet"] + "/" + c["name"]).OrderBy(n => n).ToArray();

        /// <summary>
        /// The identity fields and IssuanceType 3 are shared by every call; the life cycle id
        /// selects the flow, which in these tests is 4000 for the RA and 4100 for self service.
        /// </summary>
        private JObject Call(string method, string lifeCycleId, string serial = "0C0C0C03") => _hub.Call(method, new
        {
            UserUuid = RaUuid, SubjectUuid, SsoTicket = "ticket", SessionId = "session", CodeBase = _cms.CodeBase,
            RaRoleDn = "cn=ra", LifeCycleId = lifeCycleId, FirstName = "Ann", LastName = "Lee", UserPin = "246810",
            IssuanceType = 3, SubjectCardSerialNo = serial
        });

        /// <summary>The RA issues the blank dual-applet card 0C0C0C03 to the subject (PIN 246810) through IssueSmartcard.</summary>
        private void IssueCard()
        {
            _hub.InsertCard("Reader RA", "0A0A0A01", RaUuid);
            _hub.InsertCard("Reader Subject", "0C0C0C03", null);
            // The inserted card is rewritten on disk to carry two applets before IssueSmartcard
            // runs.
            var blank = Card();
            blank["applets"] = new JArray("Compatibility", "Agile");
            File.WriteAllText(Path.Combine(Reader("Reader Subject"), "card.json"), blank.ToString());
            var answer = Call("IssueSmartcard", "1000");
            Assert.True((bool)answer["Result"]["IsSuccess"], answer.ToString());
            // The array holds distinct key sizes, so it equals { 2048 } only when at least one
            // certificate was written and every key is 2048 bits.
            Assert.Equal(new[] { 2048 }, KeySizes());
        }

        // the key sizes of the certificates on the subject's card
        private int[] KeySizes() => Directory.GetFiles(Reader("Reader Subject"), "spine_*.cer").Select(f => new X509Certificate2(Convert.FromBase64String(
            string.Concat(File.ReadAllLines(f).Where(l => !l.StartsWith("-----"))))).PublicKey.Key.KeySize).Distinct().ToArray();

        /// <summary>The subject alone at an Identity Agent's machine with an Oberthur card (the platform checks apply to those).</summary>
        private void SelfServiceWithOberthurCard(string ia)
        {
            // Removing the RA's reader leaves the subject's card as the only card present.
            if (Directory.Exists(Reader("Reader RA"))) Directory.Delete(Reader("Reader RA"), true);
            var card = Card();
            card["cardType"] = "Oberthur";
            File.WriteAllText(Path.Combine(Reader("Reader Subject"), "card.json"), card.ToString());
            // The platform folder may not exist yet; ia.json then receives the given IA state.
            Directory.CreateDirectory(Path.GetDirectoryName(Platform("ia.json")));
            File.WriteAllText(Platform("ia.json"), ia);
        }

        /// <summary>
        /// Builds ia.json: the IA name and version bounds, the spring check state with locked and
        /// cmsSet both "false", and whether the OS has rebooted. Every value is a string.
        /// </summary>
        private static string Ia(string name, string min, string max, string spring, string rebooted)
            => new JObject
            {
                ["ia"] = new JObject { ["name"] = name, ["minVersion"] = min, ["maxVersion"] = max },
                ["springCheck"] = new JObject { ["status"] = spring, ["locked"] = "false", ["cmsSet"] = "false" },
                ["os"] = new JObject { ["hasRebooted"] = rebooted }
            }.ToString();

        private JToken Device() => _cms.Store.Snapshot()["devices"].Single(d => (string)d["serialNumber"] == "0C0C0C03");

        /// <summary>
        /// Lists the CMS certificate records with one collectedStatus, named the same way
        /// Containers names card containers. An applet type of COMPATIBILITY maps to
        /// Compatibility/, and any other type maps to Agile/.
        /// </summary>
        private string[] CertificatesWithStatus(int collectedStatus) => _cms.Store.Snapshot()["certificates"]
            .Where(c => (int)c["collectedStatus"] == collectedStatus)
            .Select(c => ((string)c["appletType"] == "COMPATIBILITY" ? "Compatibility/" : "Agile/") + c["containerName"]).OrderBy(n => n).ToArray();

        private void AssertRenewed(JObject answer, string[] oldContainers, string reason)
        {
            Assert.True((bool)answer["Result"]["IsSuccess"], answer.ToString());
            Assert.Equal("INF1009:Process completed successfully", (string)answer["Result"]["Data"]["Message"]);
            string[] now = Containers();
            // After renewal the card holds four containers, two of each certificate type.
            Assert.Equal(new[] { "AUTHCA", "AUTHCA", "CCCA", "CCCA" }, Card()["containers"].Select(c => (string)c["certificateType"]).OrderBy(t => t));
            // No new container reuses an old container's name.
            Assert.Empty(now.Intersect(oldContainers));
            // Exactly two spine_ files per container remain, so any file left from an old
            // container would break the count.
            Assert.Equal(now.Length * 2, Directory.GetFiles(Reader("Reader Subject"), "spine_*").Length);   // old keys and certificates gone
            Assert.Equal(new[] { 2048 }, KeySizes());
            // In the CMS the old certificates end with collectedStatus -2 and the new ones with 2,
            // and the device moves to statusId 6 with the given reason.
            Assert.Equal(oldContainers, CertificatesWithStatus(-2));
            Assert.Equal(now, CertificatesWithStatus(2));
            Assert.Equal(new[] { "6", reason }, new[] { (string)Device()["statusId"], (string)Device()["reason"] });
        }

        [Fact]
        public void ValidateForRenewAcceptsTheIssuedCardForTheRaAndForTheSubject()
        {
            IssueCard();
            // The RA-led check runs with the RA card present; the subject's check runs after the
            // RA reader is deleted.
            var byRa = Call("ValidateForRenew", "4000");
            Assert.True((bool)byRa["Result"]["IsSuccess"], byRa.ToString());
            Assert.Equal("INF1011:SUCCESS", (string)byRa["Callbacks"].Last()["Args"][0]);

            Directory.Delete(Reader("Reader RA"), true);
            var bySubject = Call("ValidateForRenew", "4100");
            Assert.True((bool)bySubject["Result"]["IsSuccess"], bySubject.ToString());
            Assert.Equal("INF1011:SUCCESS", (string)bySubject["Callbacks"].Last()["Args"][0]);
        }

        [Fact]
        public void RenewByRaReplacesTheKeysAndCertificatesAndSetsTheEnrollmentModeBack()
        {
            IssueCard();
            string[] old = Containers();
            AssertRenewed(Call("RenewByRA", "4000"), old, "Certificate renewed by RA");
            // Renewal by the RA leaves the enrollment value in the platform registry file at 1.
            var registry = JObject.Parse(File.ReadAllText(Platform("registry.json")));
            Assert.Equal(1, (int)registry[@"HKEY_LOCAL_MACHINE\SOFTWARE\Oberthur Technologies\Minidriver\PIVMinidriver"]["EnableGARRADEXEnrollment"]);
        }

        [Fact]
        public void RenewSelfServiceChecksTheIdentityAgentAndTurnsTheSpringCheckBackOn()
        {
            IssueCard();
            // The spring check starts off, and a successful renewal must turn it back on.
            SelfServiceWithOberthurCard(Ia("GARRADEX", "2", "2", "off", "unknown"));
            string[] old = Containers();
            AssertRenewed(Call("RenewSelfService", "4100"), old, "Certificate renewed by self service");
            Assert.Equal("on", (string)JObject.Parse(File.ReadAllText(Platform("ia.json")))["springCheck"]["status"]);
        }

        // self renewal of the subject's Oberthur card refused by the platform checks; the card is left as it was, and the
        // spring check is turned back on unless a restart is what is asked for (ERR5036)
        [Theory]
        [InlineData("BT", "1", "12", "off", "true", "ERR5037", "on")]          // an Identity Agent version outside 11 / 13
        [InlineData("GARRADEX", "1", "2", "on", "unknown", "ERR5036", "off")]  // IA 2.1: spring check off, restart needed
        [InlineData("GARRADEX", "2", "2", "off", "false", "ERR5036", "off")]  // a reboot pending
        public void RenewSelfServiceIsRefusedByThePlatformChecks(string ia, string min, string max, string spring, string rebooted, string error, string springAfter)
        {
            // The seeded card 0B0B0B02 already holds the subject's auth container and has the
            // StartCms card type, so nothing is issued before the checks run.
            _hub.InsertCard("Reader Subject", "0B0B0B02", SubjectUuid, "246810");
            SelfServiceWithOberthurCard(Ia(ia, min, max, spring, rebooted));
            string[] old = Containers();
            var answer = Call("RenewSelfService", "4100", "0B0B0B02");
            Assert.False((bool)answer["Result"]["IsSuccess"]);
            Assert.StartsWith(error + ":", (string)answer["Result"]["Data"]["Message"]);
            // The refusal leaves the card's containers exactly as they were.
            Assert.Equal(old, Containers());
            Assert.Equal(springAfter, (string)JObject.Parse(File.ReadAllText(Platform("ia.json")))["springCheck"]["status"]);
        }

        // a card holding no certificates is not the subject's card: nothing to renew
        [Theory]
        [InlineData("ValidateForRenew", "4000")]
        [InlineData("ValidateForRenew", "4100")]
        [InlineData("RenewByRA", "4000")]
        [InlineData("RenewSelfService", "4100")]
        public void ACardWithNothingToRenewIsRefused(string method, string lifeCycleId)
        {
            // Only the RA-led flow (4000) gets the RA's card; the subject's reader holds the blank
            // 0C0C0C03 in every row.
            if (lifeCycleId == "4000") _hub.InsertCard("Reader RA", "0A0A0A01", RaUuid);
            _hub.InsertCard("Reader Subject", "0C0C0C03", null);
            var answer = Call(method, lifeCycleId);
            Assert.False((bool)answer["Result"]["IsSuccess"]);
            // ValidateForRenew reports through its last callback, while the renew methods report
            // through the result's message.
            string message = method == "ValidateForRenew" ? (string)answer["Callbacks"].Last()["Args"][0] : (string)answer["Result"]["Data"]["Message"];
            Assert.StartsWith("ERR5001:", message);
            // The blank card still holds no containers after the refusal.
            Assert.Empty(Containers());
        }
    }
}
