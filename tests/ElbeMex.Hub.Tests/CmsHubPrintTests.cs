/*
 * Drives CmsHub's print methods end to end through CmsHubHost. Each test gets a fresh device
 * folder, a CMS backend seeded with cards, and the printer SP35-A with five cards in its hopper,
 * already selected through SetPrinterDetails. A test calls a hub method with a request built by
 * Request. It then checks the outcome in three places: the job files the simulated printer writes
 * under its printed folder, the printer's printer.json state, and the device records in the CMS
 * store snapshot. The Collection attribute keeps these classes from running in parallel, because
 * the simulated device folder and CmsHub's printer state are static.
 */
using System;
using System.IO;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using CmsBackend;
using ElbeMex.CMS;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ElbeMex.Hub.Tests
{
    /// <summary>CmsHub's printing jobs: the hub host, simulated printers and cards, the CMS stand-in.</summary>
    [Collection("SimulatedDevices")]
    public class CmsHubPrintTests : IDisposable
    {
        /// <summary>
        /// The RA's uuid, matching the seeded CMS device 0A0A0A01 and the CN that InsertCard writes
        /// into the RA card's certificate when given it.
        /// </summary>
        private const string RaUuid = "111111111111";
        private const string SubjectUuid = "222222222222";
        // a 1x1 PNG, as a browser's data URL
        private const string Photo = "data:image/png;base64,iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==";
        private readonly CmsHubHost _hub = new CmsHubHost();
        private readonly CmsBackendServer _cms;

        public CmsHubPrintTests()
        {
            // The host keeps this server and stops it in its own Dispose; its CodeBase goes into
            // every request.
            _cms = _hub.StartCms();
            _hub.AddPrinter("SP35-A", 5);
            // Every test therefore starts with a chosen printer; the "no printer" row of
            // PrintingIsRefusedWithItsMessage undoes this by clearing CmsHub's static printer
            // state.
            _hub.Call("SetPrinterDetails", "SP35-A");
        }

        public void Dispose() => _hub.Dispose(); // stops the CMS stand-in too

        private JObject Request(object more = null)
        {
            // The defaults describe one full print request for the seeded subject card 0B0B0B02
            // with the CAREID layout.
            var request = JObject.FromObject(new
            {
                UserUuid = RaUuid, SubjectUuid, SsoTicket = "ticket", SessionId = "session", CodeBase = _cms.CodeBase,
                RaRoleDn = "cn=ra", FirstName = "Ann", LastName = "Lee", PreferredName = "Ann Lee", CardLayout = "CAREID",
                ImageString = Photo, UserPin = "246810", SubjectCardSerialNo = "0B0B0B02"
            });
            // Properties of more are merged over the defaults with Json.NET's default merge
            // settings, so a test names only the fields it changes.
            if (more != null) request.Merge(JObject.FromObject(more));
            return request;
        }

        /// <summary>
        /// A missing printed folder means nothing has been printed yet, so an empty array is
        /// returned instead of letting GetFiles throw.
        /// </summary>
        private string[] Printed() => Directory.Exists(Path.Combine(_hub.Devices, "printers", "SP35-A", "printed"))
            ? Directory.GetFiles(Path.Combine(_hub.Devices, "printers", "SP35-A", "printed")) : new string[0];

        private JObject Printer() => JObject.Parse(File.ReadAllText(Path.Combine(_hub.Devices, "printers", "SP35-A", "printer.json")));

        /// <summary>
        /// Single fails the test if the serial is absent from the store or appears more than once.
        /// </summary>
        private JToken Device(string serial) => _cms.Store.Snapshot()["devices"].Single(d => (string)d["serialNumber"] == serial);

        [Fact]
        public void PrintIssuedSmartcardPrintsTheLayoutAndMarksTheCardPrinted()
        {
            var answer = _hub.Call("PrintIssuedSmartcard", Request());
            Assert.True((bool)answer["Result"]["IsSuccess"], answer.ToString());

            // Single here also asserts that exactly one job was printed.
            var print = JObject.Parse(File.ReadAllText(Printed().Single()));
            // The image placement and size that the CAREID layout gives, read back from the print
            // job.
            Assert.Equal(new[] { 681, 169, 252, 310 }, new[] { "XImage", "YImage", "imageWidth", "imageHeight" }.Select(k => (int)print["image"][k]));
            string image = (string)print["image"]["imageFilePath"];
            // The decoded photo is staged in an Images folder inside the parent directory of the
            // log path.
            Assert.Equal(Path.Combine(Directory.GetParent(VALDEREN.Common.Log.LogPath).FullName, "Images"), Path.GetDirectoryName(image));
            Assert.False(File.Exists(image));   // Cleanup removed it
            // The first two text lines are the subject uuid and then the preferred name, in that
            // order.
            Assert.Equal(new[] { SubjectUuid, "Ann Lee" }, print["strings"].Take(2).Select(s => (string)s["stringText"]));
            Assert.Equal(488, (int)print["strings"][0]["stringStartY"]);
            // A successful print is recorded on the CMS device as printStatus 1 together with the
            // layout used.
            Assert.Equal(new[] { "1", "CAREID" }, new[] { (string)Device("0B0B0B02")["printStatus"], (string)Device("0B0B0B02")["cardLayout"] });
            // One card was taken from the hopper of five.
            Assert.Equal(4, (int)Printer()["cardsInHopper"]);
        }

        [Fact]
        public void PrintIssuedSmartcardThatCannotPrintLeavesTheCardUnprinted()
        {
            // Rewrites printer.json with an empty hopper. The printer stays selected, because
            // SetPrinterDetails already ran in the constructor.
            _hub.AddPrinter("SP35-A", 0);   // no card to print on
            var answer = _hub.Call("PrintIssuedSmartcard", Request());
            Assert.StartsWith("ERR5011:", (string)answer["Result"]["Data"]["Message"]);
            Assert.Empty(Printed());
            // The CMS print status must not reach 1 when no card could be fed.
            Assert.NotEqual("1", (string)Device("0B0B0B02")["printStatus"]);
        }

        [Fact]
        public void IssueAndPrintSmartcardIssuesTheFedCardAndPrintsIt()
        {
            // The RA card goes in its own reader and a blank card goes in the printer's reader;
            // the blank 0C0C0C03 is seeded in the CMS with uuid 0, meaning unissued.
            _hub.InsertCard("Reader RA", "0A0A0A01", RaUuid);
            _hub.InsertCard("Reader Printer", "0C0C0C03", null);
            var answer = _hub.Call("IssueAndPrintSmartcard", Request(new { SubjectCardSerialNo = (string)null }));

            Assert.True((bool)answer["Result"]["IsSuccess"], answer.ToString());
            // Issuing binds the blank card's CMS record to the subject's uuid.
            Assert.Equal(SubjectUuid, (string)Device("0C0C0C03")["uuId"]);
            var print = JObject.Parse(File.ReadAllText(Printed().Single()));
            Assert.Equal(SubjectUuid, (string)print["strings"][0]["stringText"]);
            var printer = Printer();
            // The hopper went from 5 to 4 and no card is left inside, so the card was fed, printed
            // and ejected.
            Assert.Equal(4, (int)printer["cardsInHopper"]);
            Assert.False((bool)printer["cardInPrinter"]);
        }

        [Fact]
        public void GetPrinterListAsyncSendsTheReadyPrintersOfBothKinds()
        {
            // SP35-B is added and then overwritten as BUSY, so it must be left out; MC-1 is a
            // ready printer with the other driver.
            _hub.AddPrinter("SP35-B", 5);
            File.WriteAllText(Path.Combine(_hub.Devices, "printers", "SP35-B", "printer.json"), @"{""driver"":""SP35"",""status"":""BUSY""}");
            _hub.AddPrinter("MC-1", 5);
            File.WriteAllText(Path.Combine(_hub.Devices, "printers", "MC-1", "printer.json"), @"{""driver"":""Magicard"",""status"":""READY"",""cardsInHopper"":5}");
            var answer = _hub.Call("GetPrinterListAsync");
            // The list arrives as a JSON array string in the first argument of the last
            // ReceivePrintersList callback. The ready printer of the second driver appears twice,
            // once plain and once with the Contactless suffix, and the busy one does not appear at
            // all.
            var list = answer["Callbacks"].Last(c => (string)c["Method"] == "ReceivePrintersList")["Args"][0];
            Assert.Equal(@"[""SP35-A"",""MC-1"",""MC-1 [Contactless]""]", (string)list);
        }

        [Fact]
        public void IssueAndPrintSmartcardEjectsTheFedCardWhenIssuingFails()
        {
            _hub.InsertCard("Reader RA", "0A0A0A01", RaUuid);   // no blank card in the printer's reader
            var answer = _hub.Call("IssueAndPrintSmartcard", Request(new { SubjectCardSerialNo = (string)null }));
            Assert.False((bool)answer["Result"]["IsSuccess"]);
            Assert.Empty(Printed());
            var printer = Printer();
            // The hopper went from 5 to 4 and nothing is in the printer, so the card was fed, then
            // ejected once issuing failed.
            Assert.Equal(4, (int)printer["cardsInHopper"]);
            Assert.False((bool)printer["cardInPrinter"]);
        }

        // refused before a card is fed or printed: no printer chosen (as at the host's start), the chosen printer not
        // ready (the choice is refused, and the printer service is not loaded), a card layout that is not known, an
        // image that is not one
        [Theory]
        [InlineData("PrintIssuedSmartcard", "no printer", "ERR5014")]
        [InlineData("IssueAndPrintSmartcard", "printer busy", "ERR5022")]
        [InlineData("PrintIssuedSmartcard", "unknown layout", "ERR5014")]
        [InlineData("IssueAndPrintSmartcard", "bad image", "ERR5014")]
        public void PrintingIsRefusedWithItsMessage(string method, string rule, string expected)
        {
            _hub.InsertCard("Reader RA", "0A0A0A01", RaUuid);
            _hub.InsertCard("Reader Printer", "0C0C0C03", null);
            if (rule == "no printer")
                ((ConcurrentDictionary<string, string>)typeof(CmsHub).GetField("PrinterStateData", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
            if (rule == "printer busy")
            {
                string file = Path.Combine(_hub.Devices, "printers", "SP35-A", "printer.json");
                // Marks the selected printer busy on disk and selects it again; that selection
                // must itself be refused with ERR5014.
                File.WriteAllText(file, File.ReadAllText(file).Replace("READY", "BUSY"));
                Assert.StartsWith("ERR5014", (string)_hub.Call("SetPrinterDetails", "SP35-A")["Callbacks"].Last()["Args"][0]);
            }
            // Only the field under test departs from the default; the other rows send the CAREID
            // layout and the valid photo.
            var answer = _hub.Call(method, Request(new
            {
                CardLayout = rule == "unknown layout" ? "NOSUCHLAYOUT" : "CAREID",
                ImageString = rule == "bad image" ? "data:image/png;base64,AAAAAAAA" : Photo
            }));
            Assert.False((bool)answer["Result"]["IsSuccess"]);
            Assert.StartsWith(expected + ":", (string)answer["Result"]["Data"]["Message"]);
            // Nothing printed, the hopper still at 5, and the blank card still at uuid 0 together
            // show that each refusal comes before a card is fed or issued.
            Assert.Empty(Printed());
            Assert.Equal(5, (int)Printer()["cardsInHopper"]);
            Assert.Equal("0", (string)Device("0C0C0C03")["uuId"]);
        }
    }
}
