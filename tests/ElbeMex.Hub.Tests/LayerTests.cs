using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ExternalServices;
using ExternalServices.Adapters;
using ExternalServices.Adapters.Magicard;
using ExternalServices.Adapters.Platform;
using ExternalServices.Adapters.SP35;
using ExternalServices.Adapters.WinSCard;
using ExternalServices.CardServices;
using ExternalServices.Model.Certificates;
using ExternalServices.Model.Constants;
using ExternalServices.Model.Types;
using ExternalServices.PlatformServices;
using ExternalServices.Utility;
using Microsoft.AspNet.SignalR;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Unity;
using Xunit;

namespace ElbeMex.Hub.Tests
{
    /// <summary>Tests that set the simulated devices folder or GlobalHost's resolver run one at a time.</summary>
    [CollectionDefinition("SimulatedDevices", DisableParallelization = true)]
    public class SimulatedDevicesCollection { }

    /// <summary>A fresh simulated devices folder, made the stand-ins' folder for the test.</summary>
    public sealed class SimulatedFolder : IDisposable
    {
        private static AsymmetricCipherKeyPair _caKey;

        public SimulatedFolder()
        {
            Root = Path.Combine(Path.GetTempPath(), "simdev-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Root, "readers"));
            HSWinSCard.SimulatedDevices.Folder = Root;
        }

        public string Root { get; }

        public void Card(string reader, string cardType, string serial, string adminPin = "87654321")
        {
            Directory.CreateDirectory(Path.Combine(Root, "readers", reader));
            File.WriteAllText(Path.Combine(Root, "readers", reader, "card.json"), new JObject
            {
                ["atr"] = "3B7D96000080318065B0831111E583009000", ["serialNumber"] = serial, ["cardType"] = cardType,
                ["cardTypeName"] = cardType + " card", ["userPin"] = "1234", ["adminPin"] = adminPin,
                ["applets"] = new JArray("Compatibility", "Agile"), ["activeApplet"] = "Agile", ["context"] = "AQID"
            }.ToString());
        }

        public void File_(string relative, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Root, relative)));
            File.WriteAllText(Path.Combine(Root, relative), text);
        }

        /// <summary>The first card service the program finds in the reader (by serial).</summary>
        public static CardService Service(string serial, bool checkUuid = false) =>
            new CardServiceProviderFactory(new WinscardAdapter(), new SmartCardAdapterFactory())
                .CreateCardServiceProvider(checkUuid).GetCardServices().Single(s => s.Card.SerialNumber == serial);

        /// <summary>A certificate for the CSR, as the CMS returns it (base64 DER), from a test CA.</summary>
        public static string Issue(string csrBase64, string subjectOverride = null)
        {
            if (_caKey == null)
            {
                var generator = new RsaKeyPairGenerator();
                generator.Init(new KeyGenerationParameters(new SecureRandom(), 1024));
                _caKey = generator.GenerateKeyPair();
            }
            var csr = new Pkcs10CertificationRequest(Convert.FromBase64String(csrBase64));
            Assert.True(csr.Verify());
            var cert = new X509V3CertificateGenerator();
            cert.SetSerialNumber(BigInteger.ValueOf(DateTime.UtcNow.Ticks));
            cert.SetIssuerDN(new X509Name("CN=Test CA"));
            cert.SetSubjectDN(subjectOverride == null ? csr.GetCertificationRequestInfo().Subject : new X509Name(subjectOverride));
            cert.SetNotBefore(DateTime.UtcNow.AddMinutes(-1));
            cert.SetNotAfter(DateTime.UtcNow.AddYears(1));
            cert.SetPublicKey(csr.GetPublicKey());
            return Convert.ToBase64String(cert.Generate(new Asn1SignatureFactory("SHA256WITHRSA", _caKey.Private)).GetEncoded());
        }

        public void Dispose()
        {
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }

    [Collection("SimulatedDevices")]
    public class CardLayerTests
    {
        private static Certificate Enrol(CardService card, string uuid, CertificateType type)
        {
            var csr = card.GenerateCsr(uuid, "Ann", "Lee", 1024, "1234", AppletType.Agile, type, false);
            Assert.True(csr.IsSuccess);
            return new Certificate
            {
                Content = SimulatedFolder.Issue(csr.Data.Csr), KeyContainerName = csr.Data.KeyContainerName,
                UserPin = "1234", CertificateType = type
            };
        }

        [Fact]
        public void Discovery_finds_each_card_with_the_uuid_of_its_auth_certificate_or_as_blank()
        {
            using (var folder = new SimulatedFolder())
            {
                folder.Card("Reader A", "Oberthur", "0A0A");
                folder.Card("Reader B", "Gemalto", "0B0B");
                Directory.CreateDirectory(Path.Combine(folder.Root, "readers", "Empty reader"));
                var issued = SimulatedFolder.Service("0B0B");
                Assert.True(issued.WriteCertificate(Enrol(issued, "555123456789", CertificateType.CCCA), false).IsSuccess);
                Assert.True(issued.WriteCertificate(Enrol(issued, "555123456789", CertificateType.AUTHCA), false).IsSuccess);

                var provider = new CardServiceProviderFactory(new WinscardAdapter(), new SmartCardAdapterFactory()).CreateCardServiceProvider(true);

                Assert.Equal(2, provider.GetCardServices().Count);
                Assert.Equal("0A0A", provider.GetCardServiceFor(ConstantStrings.BLANK_CARD).Card.SerialNumber);
                var card = provider.GetCardServiceFor("555123456789").Card;
                Assert.Equal("0B0B", card.SerialNumber);
                Assert.Equal(CardType.Gemalto, card.Type);
                Assert.Contains("CN=555123456789", new System.Security.Cryptography.X509Certificates.X509Certificate2(card.AuthCertBytes).Subject);
            }
        }

        [Fact]
        public void Discovery_with_no_reader_finds_no_card()
        {
            using (new SimulatedFolder())
            {
                Assert.Empty(new CardServiceProviderFactory(new WinscardAdapter(), new SmartCardAdapterFactory()).CreateCardServiceProvider(true).GetCardServices());
            }
        }

        [Fact]
        public void Csr_is_made_on_the_card_and_only_its_own_certificate_is_written_back()
        {
            using (var folder = new SimulatedFolder())
            {
                folder.Card("Reader A", "Oberthur", "0A0A");
                var card = SimulatedFolder.Service("0A0A");

                var csr = card.GenerateCsr("555000111222", "Ann", "Lee", 1024, "1234", AppletType.Agile, CertificateType.AUTHCA, false);

                Assert.True(csr.IsSuccess);
                Assert.StartsWith("spine_auth_555000111222_", csr.Data.KeyContainerName);
                Assert.Equal("authca", csr.Data.CaName);
                var request = new Pkcs10CertificationRequest(Convert.FromBase64String(csr.Data.Csr));
                Assert.Equal("CN=555000111222,OU=People,O=garradex", request.GetCertificationRequestInfo().Subject.ToString());
                Assert.StartsWith("-----BEGIN PRIVATE KEY-----", File.ReadAllText(Path.Combine(folder.Root, "readers", "Reader A", csr.Data.KeyContainerName + ".key.pem")));
                Assert.False(card.IsCardBlank().Data);

                var other = card.GenerateCsr("555000111222", "Ann", "Lee", 1024, "1234", AppletType.Agile, CertificateType.CCCA, false);
                var wrongKey = new Certificate { Content = SimulatedFolder.Issue(other.Data.Csr), KeyContainerName = csr.Data.KeyContainerName, UserPin = "1234", CertificateType = CertificateType.AUTHCA };
                Assert.False(card.WriteCertificate(wrongKey, false).IsSuccess);

                string der = SimulatedFolder.Issue(csr.Data.Csr);
                Assert.True(card.WriteCertificate(new Certificate { Content = der, KeyContainerName = csr.Data.KeyContainerName, UserPin = "1234", CertificateType = CertificateType.AUTHCA }, false).IsSuccess);
                Assert.Equal(der, Convert.ToBase64String(card.GetAuthCertificate().Data.CertificateBytes));
                Assert.True(card.IsCardContentValid().Data);
            }
        }

        [Fact]
        public void Auth_certificate_outside_the_garradex_people_dn_is_not_the_cards()
        {
            using (var folder = new SimulatedFolder())
            {
                folder.Card("Reader A", "Oberthur", "0A0A");
                var card = SimulatedFolder.Service("0A0A");
                var csr = card.GenerateCsr("555000111222", "Ann", "Lee", 1024, "1234", AppletType.Agile, CertificateType.AUTHCA, false);
                string der = SimulatedFolder.Issue(csr.Data.Csr, "CN=555000111222,OU=Staff,O=elsewhere");
                Assert.True(card.WriteCertificate(new Certificate { Content = der, KeyContainerName = csr.Data.KeyContainerName, UserPin = "1234", CertificateType = CertificateType.AUTHCA }, false).IsSuccess);

                Assert.False(card.GetAuthCertificate().IsSuccess);
            }
        }

        [Theory]
        [InlineData("Gemalto")]
        [InlineData("PIV")]
        public void User_pin_blocks_after_the_allowed_tries_and_is_unblocked_with_the_admin_pin(string cardType)
        {
            using (var folder = new SimulatedFolder())
            {
                string adminPin = cardType == "PIV" ? Convert.ToBase64String(Encoding.ASCII.GetBytes("adminkey-24-bytes-long!!")) : "87654321";
                folder.Card("Reader A", cardType, "0A0A", adminPin);
                var card = SimulatedFolder.Service("0A0A");
                Func<string, string, bool> unblock = (admin, user) => cardType == "PIV"
                    ? card.UnblockPivUserPin(Convert.FromBase64String(admin), Encoding.ASCII.GetBytes(user)).IsSuccess
                    : card.UnblockUserPin(admin, user).IsSuccess;

                var first = card.ValidateUserPin("0000");
                Assert.Equal((NewConstants.PASSCODE_WRONG, 2), (first.ErrorCode, first.Data));
                Assert.Equal(1, card.ValidateUserPin("0000").Data);
                var last = card.ValidateUserPin("0000");
                Assert.Equal((NewConstants.CARD_LOCKED, 0), (last.ErrorCode, last.Data));
                Assert.Equal(NewConstants.CARD_LOCKED, card.ValidateUserPin("1234").ErrorCode);

                Assert.False(unblock(Convert.ToBase64String(Encoding.ASCII.GetBytes("not the admin pin")), "4321"));
                Assert.True(unblock(adminPin, "4321"));
                var after = card.ValidateUserPin("4321");
                Assert.True(after.IsSuccess);
                Assert.Equal(3, after.Data);
            }
        }

        [Fact]
        public void Locked_issuance_blocks_the_user_pin()
        {
            using (var folder = new SimulatedFolder())
            {
                folder.Card("Reader A", "Oberthur", "0A0A");
                var card = SimulatedFolder.Service("0A0A");
                Assert.True(card.LockSmartcard().IsSuccess);
                Assert.Equal(NewConstants.CARD_LOCKED, card.ValidateUserPin("1234").ErrorCode);
            }
        }
    }

    [Collection("SimulatedDevices")]
    public class PrinterAndPlatformLayerTests
    {
        private static void Printer(SimulatedFolder folder, string name, string driver, string status, int cards) =>
            folder.File_(Path.Combine("printers", name, "printer.json"),
                new JObject { ["driver"] = driver, ["status"] = status, ["cardsInHopper"] = cards, ["cardInPrinter"] = false }.ToString());

        private static PrinterServiceProvider Printers()
        {
            var container = new UnityContainer();
            container.RegisterType<ISP35Adapter, SP35Adapter>();
            container.RegisterType<IMagicardAdapter, MagicardAdapter>();
            GlobalHost.DependencyResolver = new ElbeMex.HubHost.UnityHubResolver(container);
            return new PrinterServiceProviderFactory().CreatePrinterServiceProvider();
        }

        [Fact]
        public void Printer_list_holds_the_ready_printers_and_a_print_writes_what_goes_on_the_card()
        {
            using (var folder = new SimulatedFolder())
            {
                Printer(folder, "SP35 Desk", "SP35", "READY", 1);
                Printer(folder, "SP35 Off", "SP35", "OFFLINE", 5);
                Printer(folder, "Rio Pro", "Magicard", "READY", 1);
                var layout = CardLayoutLookup.FindCardLayoutDetails("GARRADEX");
                string photo;
                using (var bitmap = new System.Drawing.Bitmap(40, 50))
                using (var png = new MemoryStream())
                {
                    bitmap.Save(png, System.Drawing.Imaging.ImageFormat.Png);
                    photo = "data:image/png;base64," + Convert.ToBase64String(png.ToArray());
                }
                string image = ImageUtility.WriteImageToFile(ImageUtility.ProcessImage(photo, layout).Data, "png", Path.Combine(folder.Root, "Images")).Data;
                Assert.Equal(Path.Combine(folder.Root, "Images"), Path.GetDirectoryName(image));

                var provider = Printers();

                Assert.Equal(new[] { "SP35 Desk", "Rio Pro", "Rio Pro [Contactless]" }, provider.GetListOfPrinters());
                var printer = provider.GetPrinterServiceFor("Rio Pro [Contactless]");
                Assert.True(printer.CheckPrinterStatus().IsSuccess);
                Assert.True(printer.FeedCardToPrinter().IsSuccess);
                Assert.True(printer.PrintAndEjectCard(image, "Ann Lee", "555000111222", layout).IsSuccess);

                var printed = JObject.Parse(File.ReadAllText(Directory.GetFiles(Path.Combine(folder.Root, "printers", "Rio Pro", "printed")).Single()));
                Assert.Equal(new[] { "555000111222", "Ann Lee", null }, printed["strings"].Select(s => (string)s["stringText"]));
                Assert.Equal(Convert.ToBase64String(File.ReadAllBytes(image)), (string)printed["image"]["data"]);
                Assert.False(printer.EjectCardFromPrinter().IsSuccess);   // ejected with the print; the hopper is empty
                Assert.False(printer.FeedCardToPrinter().IsSuccess);
            }
        }

        [Fact]
        public void Platform_gives_the_ia_details_and_switches_the_series8_enrollment_mode()
        {
            using (var folder = new SimulatedFolder())
            {
                folder.File_("platform/ia.json", "{\"ia\":{\"name\":\"GARRADEX\",\"minVersion\":\"3\",\"maxVersion\":\"5\"},\"springCheck\":{\"status\":\"on\",\"locked\":\"true\"},\"os\":{\"hasRebooted\":\"unknown\"}}");
                var platform = new PlatformService(new PlatformAdapter());

                Assert.True(platform.SetIASpringCheck(false).IsSuccess);
                var ia = platform.GetIADetails().Data;
                Assert.Equal(("GARRADEX", "5", "off", "unknown"), (ia.IaDetails.Name, ia.IaDetails.MaxVersion, ia.IaSpringCheckDetails.Status, ia.IaOsDetails.HasRebooted));

                Assert.True(platform.SetSeries8EnrollmentMode(AppletType.Compatibility).IsSuccess);
                Assert.True(platform.SetSeries8EnrollmentMode(AppletType.Agile).IsSuccess);
                Assert.False(platform.SetSeries8EnrollmentMode(AppletType.PIV).IsSuccess);
                var registry = JObject.Parse(File.ReadAllText(Path.Combine(folder.Root, "platform", "registry.json")));
                Assert.Equal(1, (int)registry["HKEY_LOCAL_MACHINE\\" + ConstantStrings.ENROLLMENT_KEY_PATH][ConstantStrings.ENROLLMENT_KEY]);
            }
        }

        [Theory]
        [InlineData("300", true)]
        [InlineData("287", false)]
        public void Middleware_detection_tells_the_latest_oberthur_middleware(string buildNo, bool latest)
        {
            using (var folder = new SimulatedFolder())
            {
                folder.File_("platform/middlewares.json", "{\"OTMiddleware\":{\"Detected\":\"true\",\"BuildNo\":\"" + buildNo + "\"},\"GemaltoMiddleware\":{\"Detected\":\"false\"}}");
                var platform = new PlatformService(new PlatformAdapter());

                Assert.True(platform.GetAllMiddlewareDetails().IsSuccess);
                Assert.Equal((true, false, latest), (platform.IsOTMiddlewareInstalled, platform.IsGemMiddlewareInstalled, platform.IsOTLatestMiddlewareVersion));
            }
        }
    }
}
