/*
 * Drives CmsHub's card jobs end to end through CmsHubHost. Cards are inserted as reader folders, a
 * hub method is called with a request, and each test checks the answer's Result and recorded
 * Callbacks, the card.json the job left, and the CMS server's store snapshot. xunit builds a new
 * instance per test, so every test gets its own host and CMS server from the constructor and
 * Dispose. RaUuid, SubjectUuid and the card serials appear both in requests and in inserted cards,
 * so changing one needs the same change in the other.
 */
using System;
using System.IO;
using System.Linq;
using CmsBackend;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ElbeMex.Hub.Tests
{
    /// <summary>CmsHub jobs that go to the CMS back end: the hub host, simulated cards and the CMS stand-in.</summary>
    [Collection("SimulatedDevices")]
    public class CmsHubIssueTests : IDisposable
    {
        private const string RaUuid = "111111111111";
        private const string SubjectUuid = "222222222222";
        private readonly CmsHubHost _hub = new CmsHubHost();
        private readonly CmsBackendServer _cms;

        public CmsHubIssueTests()
        {
            // The "held" case below depends on heldCard: true, since it expects the CMS to report
            // card 0E0E0E05 as already issued to 333333333333.
            _cms = _hub.StartCms(heldCard: true);
        }

        public void Dispose() => _hub.Dispose(); // stops the CMS stand-in too

        /// <summary>
        /// Builds the usual RA request for the subject card, then inserts the RA card and the
        /// subject card with user PIN 112233. The default admin PIN is the CMS's SO PIN, and a test
        /// passes another value to make the SO PIN step fail.
        /// </summary>
        private JObject CallForSubject(string method, string lifeCycleId, object more = null, string subjectAdminPin = "24681357")
        {
            var request = JObject.FromObject(new
            {
                UserUuid = RaUuid, SubjectUuid, SsoTicket = "ticket", SessionId = "session", CodeBase = _cms.CodeBase,
                RaRoleDn = "cn=ra", LifeCycleId = lifeCycleId, SubjectCardSerialNo = "0B0B0B02"
            });
            // Merge mode lets a null in more set a field to null. Under the default Ignore
            // setting, nulls would be skipped and the base value kept.
            if (more != null) request.Merge(JObject.FromObject(more), new JsonMergeSettings { MergeNullValueHandling = MergeNullValueHandling.Merge });
            _hub.InsertCard("Reader RA", "0A0A0A01", RaUuid);
            _hub.InsertCard("Reader Subject", "0B0B0B02", SubjectUuid, "112233", subjectAdminPin);
            return _hub.Call(method, request);
        }

        /// <summary>
        /// Single throws on zero or several matches, so this also asserts that the store holds
        /// exactly one record for the serial.
        /// </summary>
        private JToken Device(string serial) => _cms.Store.Snapshot()["devices"].Single(d => (string)d["serialNumber"] == serial);

        // the stages of the progress callbacks, in the order they first came
        private static string[] Stages(JObject answer) => answer["Callbacks"]
            .Where(c => (string)c["Method"] == "SmartCardIntrAppletStatusResponce").Select(c => (string)c["Args"][0]).Distinct().ToArray();

        private JObject SubjectCard() => JObject.Parse(File.ReadAllText(Path.Combine(_hub.Devices, "readers", "Reader Subject", "card.json")));

        // which cards the providers take: an RA card and a blank one (IssueSmartcard), the RA's and the subject's
        // (UnlockSmartcard), each looked up in the CMS; a blank card the CMS holds for another user is refused when the
        // CMS is asked to save it (501)
        [Theory]
        [InlineData("IssueSmartcard", "ra subject", "ERR5006:Smartcard is already issued to " + SubjectUuid)]
        [InlineData("IssueSmartcard", "blank blank2", "ERR5022")]
        [InlineData("IssueSmartcard", "ra blank blank2", "ERR5007")]
        [InlineData("IssueSmartcard", "ra held", "ERR5006:Smartcard is already issued to 333333333333")]
        [InlineData("UnlockSmartcard", "ra blank", "ERR5001")]
        public void ProvidersTakeTheRaCardAndTheCardTheOperationNeeds(string method, string cards, string expected)
        {
            // Each word in cards becomes a reader named "Reader " plus the word, and only the ra
            // and subject cards get a UUID. One request carries fields for both methods, with
            // LifeCycleId 1000 for issuing and 3000 for unlocking. StartsWith pins only the code
            // prefix, plus the UUID for ERR5006.
            var serials = new System.Collections.Generic.Dictionary<string, string>
                { ["ra"] = "0A0A0A01", ["subject"] = "0B0B0B02", ["blank"] = "0C0C0C03", ["blank2"] = "0D0D0D04", ["held"] = "0E0E0E05" };
            foreach (string card in cards.Split(' '))
                _hub.InsertCard("Reader " + card, serials[card], card == "ra" ? RaUuid : card == "subject" ? SubjectUuid : null);
            var answer = _hub.Call(method, new
            {
                UserUuid = RaUuid, SubjectUuid, SsoTicket = "ticket", SessionId = "session", CodeBase = _cms.CodeBase,
                RaRoleDn = "cn=ra", LifeCycleId = method == "IssueSmartcard" ? "1000" : "3000", FirstName = "Ann",
                LastName = "Lee", UserPin = "246810", NewUserPin = "135790", SubjectCardSerialNo = "0B0B0B02"
            });
            Assert.False((bool)answer["Result"]["IsSuccess"]);
            Assert.StartsWith(expected, (string)answer["Result"]["Data"]["Message"]);
        }

        [Fact]
        public void ARetryAfterTheCardWasTouchedIsRefused()
        {
            _hub.InsertCard("Reader RA", "0A0A0A01", RaUuid);
            _hub.InsertCard("Reader Blank", "0C0C0C03", null, adminPin: "99999999");   // not the CMS's factory SO PIN
            // The same request is sent twice, and only RetryFlag is added before the second call.
            // That flag is the one difference the hub sees on the retry.
            var request = JObject.FromObject(new
            {
                UserUuid = RaUuid, SubjectUuid, SsoTicket = "ticket", SessionId = "session", CodeBase = _cms.CodeBase,
                RaRoleDn = "cn=ra", LifeCycleId = "1000", FirstName = "Ann", LastName = "Lee", UserPin = "246810"
            });
            Assert.False((bool)_hub.Call("IssueSmartcard", request)["Result"]["IsSuccess"]);

            request["RetryFlag"] = "TRUE";
            var retry = _hub.Call("IssueSmartcard", request);
            Assert.StartsWith("ERR5046:", (string)retry["Result"]["Data"]["Message"]);
        }

        [Fact]
        public void GetSubjectDataForManageSmartcardNamesTheSubjectFromTheCms()
        {
            // The nulls clear the subject UUID, role and card serial from the request, so the
            // subject has to be found through the CMS. The last callback names the card as serial,
            // hyphen, UUID.
            var answer = CallForSubject("GetSubjectDataForManageSmartcard", "6500", new { SubjectUuid = (string)null, RaRoleDn = (string)null, SubjectCardSerialNo = (string)null });
            Assert.True((bool)answer["Result"]["IsSuccess"], answer.ToString());
            Assert.Equal("0B0B0B02-" + SubjectUuid, (string)answer["Callbacks"].Last()["Args"][0]);
        }

        [Fact]
        public void CancelSmartcardResetsTheCardAndFreesItsRecord()
        {
            var answer = CallForSubject("CancelSmartcard", "2000");
            Assert.True((bool)answer["Result"]["IsSuccess"], answer.ToString());
            var card = SubjectCard();
            // After a cancel, the card holds user PIN 0000, admin PIN 00000000 and no containers.
            // Its CMS record is freed, with uuId "0" and statusId "5".
            Assert.Equal(new[] { "0000", "00000000" }, new[] { (string)card["userPin"], (string)card["adminPin"] });
            Assert.Empty(card["containers"]);
            Assert.Equal(new[] { "0", "5" }, new[] { (string)Device("0B0B0B02")["uuId"], (string)Device("0B0B0B02")["statusId"] });
            // Stages come in order of first appearance, so a reordering fails this check.
            Assert.Equal(new[] { "INIT_SMRT_CARD", "DELETE_ALL", "FINL_CERT", "PROCESSDONE" }, Stages(answer));
        }

        [Fact]
        public void CancelSmartcardRevokesTheCardWhenItsAdminPinCannotBeSet()
        {
            // With a wrong admin PIN the job fails with ERR5041, yet the CMS record keeps the
            // subject's UUID, with statusId 5 and reason "Revoke Smartcard".
            var answer = CallForSubject("CancelSmartcard", "2000", subjectAdminPin: "99999999");   // not the CMS's SO PIN
            Assert.StartsWith("ERR5041:", (string)answer["Result"]["Data"]["Message"]);
            Assert.Equal(new[] { SubjectUuid, "5", "Revoke Smartcard" }, new[] { "uuId", "statusId", "reason" }.Select(n => (string)Device("0B0B0B02")[n]));
        }

        [Fact]
        public void RepairSmartcardWritesNewCertificatesForTheSubject()
        {
            // The new user PIN 135791 differs from the inserted 112233, so the card check proves
            // the repair rewrote it.
            var answer = CallForSubject("RepairSmartcard", "5000", new { FirstName = "Ann", LastName = "Lee", UserPin = "135791", IssuanceType = 3 });
            Assert.True((bool)answer["Result"]["IsSuccess"], answer.ToString());
            var card = SubjectCard();
            Assert.Equal("135791", (string)card["userPin"]);
            // Sorted before comparing, because container order is not what is checked.
            Assert.Equal(new[] { "AUTHCA", "CCCA" }, card["containers"].Select(c => (string)c["certificateType"]).OrderBy(t => t));
            Assert.Contains(answer["Callbacks"], c => (string)c["Args"][2] == "INF10072:Storing CC certificate");
            Assert.Equal(new[] { "INIT_SMRT_CARD", "CRT_KEY", "CRT_CERT", "STR_CERT", "FINL_CERT", "PROCESSDONE" }, Stages(answer));
        }

        [Fact]
        public void IssueSmartcardTurnsTheBlankCardIntoTheSubjectsCard()
        {
            _hub.InsertCard("Reader RA", "0A0A0A01", RaUuid);
            _hub.InsertCard("Reader Blank", "0C0C0C03", null);
            var answer = _hub.Call("IssueSmartcard", new
            {
                UserUuid = RaUuid, SubjectUuid, SsoTicket = "ticket", SessionId = "session", CodeBase = _cms.CodeBase,
                RaRoleDn = "cn=ra", LifeCycleId = "1000", FirstName = "Ann", LastName = "Lee", UserPin = "246810"
            });

            Assert.True((bool)answer["Result"]["IsSuccess"], answer.ToString());
            var card = JObject.Parse(File.ReadAllText(Path.Combine(_hub.Devices, "readers", "Reader Blank", "card.json")));
            Assert.Equal("246810", (string)card["userPin"]);
            Assert.Equal(new[] { "AUTHCA", "CCCA" }, card["containers"].Select(c => (string)c["certificateType"]).OrderBy(t => t));
            var device = _cms.Store.Snapshot()["devices"].Single(d => (string)d["serialNumber"] == "0C0C0C03");
            Assert.Equal(SubjectUuid, (string)device["uuId"]);
            // Two certificates are stored for the subject, matching the two containers written to
            // the card.
            Assert.Equal(2, _cms.Store.Snapshot()["certificates"].Count(c => (string)c["uuid"] == SubjectUuid));
            Assert.Equal(new[] { "INIT_SMRT_CARD", "CRT_KEY", "CRT_CERT", "STR_CERT", "FINL_CERT", "PROCESSDONE" }, Stages(answer));

            // A follow-up lookup by the RA's UUID must now report the former blank card under the
            // subject.
            var details = _hub.Call("GetSubjectCardDetails", RaUuid);
            Assert.Equal("0C0C0C03-" + SubjectUuid, (string)details["Callbacks"].Last()["Args"][0]);
        }
    }
}
