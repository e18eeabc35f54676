/*
 * Exercises CmsHub's PIN jobs in two modes: RA mode, with the RA card inserted and RA fields in
 * the request, and self-service mode, with those fields set to null, against card files and the
 * CMS server from CmsHubHost. Tests reshape a card between insertion and the call by rewriting its
 * card.json through EditCard. Examples are userPinTriesLeft 0 to block the user PIN, or a new
 * adminPin that no longer matches the CMS SO PIN. Call merges each test's fields over a base
 * request whose UserPin matches the inserted card and whose NewUserPin is 135790, so tests name
 * only what differs.
 */
using System;
using System.IO;
using System.Linq;
using CmsBackend;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ElbeMex.Hub.Tests
{
    /// <summary>CmsHub's PIN and self-service jobs: the hub host, simulated cards and the CMS stand-in.</summary>
    [Collection("SimulatedDevices")]
    public class CmsHubPinTests : IDisposable
    {
        private const string RaUuid = "111111111111";
        private const string SubjectUuid = "222222222222";
        private const string Serial = "0B0B0B02";
        /// <summary>
        /// Written as the subject card's admin PIN. Unlocking relies on it matching the SO PIN the
        /// CMS gives for Serial, which the "sopin" case breaks.
        /// </summary>
        private const string SoPin = "24681357";
        private readonly CmsHubHost _hub = new CmsHubHost();
        private readonly CmsBackendServer _cms;

        public CmsHubPinTests()
        {
            _cms = _hub.StartCms();
        }

        public void Dispose() => _hub.Dispose(); // stops the CMS stand-in too

        /// <summary>The subject's card (PIN 112233, SO PIN from the CMS) with its user PIN tries left, and the RA's card when asked.</summary>
        private void InsertCards(bool withRa, int triesLeft = 3)
        {
            if (withRa) _hub.InsertCard("Reader RA", "0A0A0A01", RaUuid);
            _hub.InsertCard("Reader Subject", Serial, SubjectUuid, "112233", SoPin);
            // Written after InsertCard, so it replaces whatever tries-left count the insertion put
            // in the file.
            EditCard(card => card["userPinTriesLeft"] = triesLeft);
        }

        private void EditCard(Action<JObject> edit)
        {
            // Reads, edits and writes back the whole card.json, so an edit keeps every other field
            // as it was.
            var card = SubjectCard();
            edit(card);
            File.WriteAllText(CardFile, card.ToString());
        }

        private string CardFile => Path.Combine(_hub.Devices, "readers", "Reader Subject", "card.json");

        private JObject SubjectCard() => JObject.Parse(File.ReadAllText(CardFile));

        private JObject Call(string method, object fields)
        {
            var request = JObject.FromObject(new
            {
                UserUuid = RaUuid, SubjectUuid, SsoTicket = "ticket", SessionId = "session", CodeBase = _cms.CodeBase,
                RaRoleDn = "cn=ra", SubjectCardSerialNo = Serial, UserPin = "112233", NewUserPin = "135790"
            });
            // Merge mode lets a null in fields set a base field to null, which is how self-service
            // calls drop the RA context.
            request.Merge(JObject.FromObject(fields), new JsonMergeSettings { MergeNullValueHandling = MergeNullValueHandling.Merge });
            return _hub.Call(method, request);
        }

        private static string Message(JObject answer) => (string)answer["Result"]["Data"]["Message"];

        // the self-service request carries no RA, SSO ticket or role: its CMS calls go out in self-service mode
        private static readonly object SelfService = new { UserUuid = (string)null, SsoTicket = (string)null, RaRoleDn = (string)null };

        [Fact]
        public void SelfServiceUnlockSetsTheNewPinWithTheCmsSoPin()
        {
            // Zero tries left means the user PIN is blocked. The unlock must leave 135790 on the
            // card with three tries.
            InsertCards(false, triesLeft: 0);
            var answer = Call("SelfServiceUnlock", SelfService);
            Assert.True((bool)answer["Result"]["IsSuccess"], answer.ToString());
            // The last self-service status callback carries the outcome in Args[1] and its text in
            // Args[2].
            var final = answer["Callbacks"].Last(c => (string)c["Method"] == "SelfServiceAppletStatusResponse")["Args"];
            Assert.Equal(new[] { "SUCCESS", "Unlock Completed Successfully" }, new[] { (string)final[1], (string)final[2] });
            var card = SubjectCard();
            Assert.Equal(new[] { "135790", "3" }, new[] { (string)card["userPin"], (string)card["userPinTriesLeft"] });
        }

        [Fact]
        public void UnlockSmartcardSetsTheNewPinWithTheCmsSoPin()
        {
            InsertCards(true, triesLeft: 0);
            var answer = Call("UnlockSmartcard", new { });
            Assert.True((bool)answer["Result"]["IsSuccess"], answer.ToString());
            var card = SubjectCard();
            Assert.Equal(new[] { "135790", "3" }, new[] { (string)card["userPin"], (string)card["userPinTriesLeft"] });
        }

        [Theory]
        [InlineData("UserPinChange", true)]
        [InlineData("UserPinChangeSelfService", false)]
        public void PinChangeSetsTheNewPin(string method, bool withRa)
        {
            InsertCards(withRa);
            // The self-service variant nulls only UserUuid, while the RA variant leaves the base
            // request as it is.
            var answer = Call(method, withRa ? new { } : (object)new { UserUuid = (string)null });
            Assert.True((bool)answer["Result"]["IsSuccess"], answer.ToString());
            Assert.Equal("135790", (string)SubjectCard()["userPin"]);
        }

        // each wrong PIN costs a try and says how many are left; the last one blocks the card
        [Theory]
        [InlineData("SelfServiceVerifyPin", false)]
        [InlineData("UserPinChange", true)]
        public void AWrongPinCountsDownAndBlocks(string method, bool withRa)
        {
            InsertCards(withRa);
            // Four calls with a wrong PIN, starting from three tries. The first two (3 to 2, then
            // 2 to 1) give ERR5002 with the count left, the third reaches 0 and gives ERR5003, and
            // the fourth finds the card already blocked. ToArray runs the lazy Select, so the
            // calls happen in order here.
            var messages = Enumerable.Range(0, 4).Select(_ => Message(Call(method, new { UserPin = "999999" }))).ToArray();
            Assert.StartsWith("ERR5002:Incorrect passcode entered. You have 2 attempt(s)", messages[0]);
            Assert.StartsWith("ERR5002:Incorrect passcode entered. You have 1 attempt(s)", messages[1]);
            Assert.StartsWith("ERR5003:", messages[2]);
            Assert.StartsWith("ERR5003:", messages[3]);
            Assert.StartsWith("ERR5003:", Message(Call(method, new { })));   // the right PIN no longer opens it
            Assert.Equal(0, (int)SubjectCard()["userPinTriesLeft"]);
        }

        // a new PIN is 6 to 8 digits
        [Theory]
        [InlineData("UserPinChange", "12345")]
        [InlineData("UserPinChangeSelfService", "123456789")]
        [InlineData("UserPinChange", "1234a6")]
        public void ANewPinThatBreaksThePinRulesIsRefused(string method, string newPin)
        {
            bool ra = method == "UserPinChange";
            InsertCards(ra);
            // The three PINs break the rule by being too short, too long and not all digits. Each
            // must be refused with ERR5022 and leave 112233 on the card.
            var answer = Call(method, ra ? new { NewUserPin = newPin } : (object)new { UserUuid = (string)null, NewUserPin = newPin });
            Assert.False((bool)answer["Result"]["IsSuccess"]);
            Assert.StartsWith("ERR5022:", Message(answer));
            Assert.Equal("112233", (string)SubjectCard()["userPin"]);
        }

        [Theory]
        [InlineData("SelfServiceGetSerialNumber")]
        [InlineData("SelfServiceUnlock")]
        public void AnExpiredCertificateIsRefused(string method)
        {
            InsertCards(false, triesLeft: 0);
            // Replaces the card's auth.cer with a certificate for the subject that this test
            // expects to be refused as expired.
            File.WriteAllText(Path.Combine(_hub.Devices, "readers", "Reader Subject", "auth.cer"),
                CmsHubHost.SelfSignedPem("O=garradex,OU=People,CN=" + SubjectUuid, -1));
            // SelfServiceGetSerialNumber takes no request, while SelfServiceUnlock gets the
            // self-service one.
            var answer = method == "SelfServiceUnlock" ? Call(method, SelfService) : _hub.Call(method);
            Assert.Equal("ERR1004:Certification verification failed", Message(answer));
            var final = answer["Callbacks"].Last()["Args"];
            Assert.Equal(new[] { "SelfServiceAppletStatusResponse", "ERR1004:Certification verification failed", "" },
                new[] { (string)answer["Callbacks"].Last()["Method"], (string)final[2], (string)final[4] });
            // Tries left still at 0 shows the unlock never reset the card.
            Assert.Equal(0, (int)SubjectCard()["userPinTriesLeft"]);
        }

        // SelfServiceUnlock's failures reach the user as the self-service messages (ERR5027 -> ERR1011: CmsHubTests)
        [Theory]
        [InlineData("none", "ERR1000:")]          // ERR5000: no card
        [InlineData("two", "ERR1003:")]           // ERR5045: more than one card
        [InlineData("serial", "ERR1008:")]        // the card is not the one named
        [InlineData("unknown", "ERR1009:")]       // the CMS has no SO PIN for it
        [InlineData("sopin", "ERR1010:")]         // the card refuses the SO PIN
        public void SelfServiceUnlockTranslatesItsFailures(string fault, string expected)
        {
            // "none" inserts no card, and "two" adds the RA card beside the subject's. Every other
            // fault starts from the subject card alone, with its user PIN blocked, and then
            // changes one thing.
            if (fault != "none") InsertCards(fault == "two", triesLeft: 0);
            var request = JObject.FromObject(SelfService);
            if (fault == "sopin") EditCard(c => c["adminPin"] = "11111111");
            // The request names a serial that is not the inserted card's.
            if (fault == "serial") request["SubjectCardSerialNo"] = "0F0F0F0F";
            if (fault == "unknown")
            {
                // Card and request agree on 0E0E0E05, so the serial check passes and the failure
                // comes from the CMS having no SO PIN for it.
                EditCard(c => c["serialNumber"] = "0E0E0E05");
                request["SubjectCardSerialNo"] = "0E0E0E05";
            }
            var answer = Call("SelfServiceUnlock", request);
            Assert.False((bool)answer["Result"]["IsSuccess"]);
            Assert.StartsWith(expected, Message(answer));
        }
    }
}
