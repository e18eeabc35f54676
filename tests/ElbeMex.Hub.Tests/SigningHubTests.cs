using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CydaNix;
using ElbeMex.PR.Client;
using HSWinSCard;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Asn1.X509;
using Xunit;

namespace ElbeMex.Hub.Tests
{
    /// <summary>SigningHub over HTTP with a simulated card; the dialog (Mono WinForms, needs DISPLAY) is driven through
    /// its own PIN box and buttons. The simulated devices folder is process-wide: the tests that use it run in one collection.</summary>
    [Collection("SimulatedDevices")]
    public class SigningHubTests : IDisposable
    {
        private const string Reader = "Sim Reader 0";
        private const string Pin = "1234";
        private const string Supported = "3B F8 13 00 00 81 31 FE 15 59 75 62 69 6B 65 79 34 D4"; // on neither ATR list
        private const string Listed = "https://sign.test";
        private const string DomainList = WhitelistTests.DomainList; // the whitelist cache is process-wide

        private readonly string _devices = Path.Combine(Path.GetTempPath(), "sign-tests-" + Guid.NewGuid().ToString("N"));
        private readonly HttpListener _prService;
        private readonly HubHost _host;

        public SigningHubTests()
        {
            _prService = HubHost.ServePrService(DomainList, out int prPort);
            ProxyClient.PortNumberRange = prPort.ToString();
            SimulatedDevices.Folder = _devices;
            _host = HubHost.Start();
        }

        public void Dispose()
        {
            _host.Dispose();
            _prService.Close();
            SimulatedDevices.Folder = null;
            if (Directory.Exists(_devices)) Directory.Delete(_devices, true);
        }

        [Theory]
        [InlineData(1, "RS256")] // the hub hashes each payload
        [InlineData(2, "RS1")]   // each payload is the hash
        public void RequestToSign_confirmed_signs_each_payload_with_the_card_key(int requestType, string algorithm)
        {
            var certificate = InsertCard(Supported);
            var hash = algorithm == "RS256" ? HashAlgorithmName.SHA256 : HashAlgorithmName.SHA1;
            byte[][] data = { Encoding.ASCII.GetBytes("first document"), Encoding.ASCII.GetBytes("second document") };
            byte[][] payloads = requestType == 1 ? data : data.Select(d => (hash == HashAlgorithmName.SHA1 ? (HashAlgorithm)SHA1.Create() : SHA256.Create()).ComputeHash(d)).ToArray();

            var answer = SignWithDialog(Packet(requestType, 1, algorithm, payloads), form => Confirm(form, Pin));

            Assert.Equal(0, (int)answer["status_code"]);
            Assert.Equal("Success", (string)answer["status_string"]);
            Assert.Equal(Convert.ToBase64String(certificate.RawData), (string)answer["certificate"]);
            Assert.Empty(answer["failed_signatures"]);
            var signatures = answer["signatures"].ToArray();
            Assert.Equal(new[] { "doc-1", "doc-2" }, signatures.Select(s => (string)s["id"]));
            for (int i = 0; i < 2; i++)
            {
                Assert.Equal(Convert.ToBase64String(payloads[i]), (string)signatures[i]["payload"]);
                Assert.True(certificate.GetRSAPublicKey().VerifyData(data[i], Convert.FromBase64String((string)signatures[i]["signature"]), hash, RSASignaturePadding.Pkcs1));
            }
        }

        [Fact]
        public void RequestToSign_cancelled_gives_the_cancelled_error()
        {
            InsertCard(Supported);

            var answer = SignWithDialog(Packet(1, 1, "RS256", Encoding.ASCII.GetBytes("document")), form => Click(form, "cancelButton"));

            Assert.Equal((int)SigUIErrors.CANCELLED, (int)answer["status_code"]);
            Assert.Equal("CANCELLED", (string)answer["status_string"]);
            Assert.Equal(JTokenType.Null, answer["signatures"].Type);
            Assert.Equal("", (string)answer["certificate"]);
        }

        [Fact]
        public void A_wrong_PIN_keeps_the_dialog_open_and_costs_a_try_that_the_right_PIN_gives_back()
        {
            InsertCard(Supported);
            string cardFile = Path.Combine(_devices, "readers", Reader, "card.json");
            int triesAfterWrongPin = -1;

            var answer = SignWithDialog(Packet(1, 1, "RS1", Encoding.ASCII.GetBytes("document")), form =>
            {
                Confirm(form, "9999");
                Assert.True(form.Visible);
                Assert.Equal("The Smart Card pin number is invalid.", form.Controls["messageLabel"].Text);
                triesAfterWrongPin = (int)JObject.Parse(File.ReadAllText(cardFile))["userPinTriesLeft"];
                Confirm(form, Pin);
            });

            Assert.Equal("Success", (string)answer["status_string"]);
            Assert.Equal(2, triesAfterWrongPin);
            Assert.Equal(3, (int)JObject.Parse(File.ReadAllText(cardFile))["userPinTriesLeft"]);
        }

        [Fact]
        public void A_denied_card_is_refused_by_its_ATR()
        {
            InsertCard("3B 6A 00 FF 4A 43 4F 50 34 31 56 32 32 31"); // Series 5/6, denied where IsServerEnvironment (tests' App.config)

            var answer = SignWithDialog(Packet(1, 1, "RS1", Encoding.ASCII.GetBytes("document")), form => Confirm(form, Pin));

            Assert.Equal((int)SigUIErrors.SMARTCARD_UNSUPPORTED, (int)answer["status_code"]);
            Assert.Equal("ERROR", (string)answer["status_string"]);
            Assert.Equal($"Caution: The smartcard inserted in {Reader} is not supported. Remove and replace with a supported smartcard.", (string)answer["message"]);
        }

        [Theory]
        [InlineData(1, 2, "RS256", SigUIErrors.REQUEST_DATA_INVALID)] // only version 1
        [InlineData(1, 1, "RS512", SigUIErrors.REQUEST_DATA_INVALID)] // unknown algorithm
        [InlineData(3, 1, "RS256", SigUIErrors.UNKNOWN)]              // unknown request type
        public void A_request_the_hub_cannot_take_is_answered_without_a_dialog(int requestType, int version, string algorithm, SigUIErrors error)
        {
            var answer = Sign(Packet(requestType, version, algorithm, Encoding.ASCII.GetBytes("document")), Listed);

            Assert.Equal((int)error, (int)answer["status_code"]);
            Assert.Equal("ERROR", (string)answer["status_string"]);
            Assert.Equal(JTokenType.Null, answer["signatures"].Type);
        }

        [Fact]
        public void A_basic_request_is_shown_and_signed_as_the_page_it_makes()
        {
            var type = typeof(ElbeMex.HubHost.Program).Assembly.GetType("ElbeMex.Signing.HubSignatureConfirmationUI");
            using (var ui = (SignatureConfirmationUI)Activator.CreateInstance(type, new ElbeMex.Signing.SigningConfigData()))
            {
                Assert.True(ui.Initialize("Zoë's consent", new BasicContent()), ui.ResultMessage);
                Assert.Equal("1: <html><body><p>Zoë's consent</p></body></html>", ui.Controls["contentTextBox"].Text);
            }
        }

        private class BasicContent : SigningContentType
        {
            public override int GetContentType() => ContentTypes.Basic;
        }

        [Fact]
        public void A_packet_that_is_no_base64_JSON_is_refused()
        {
            Assert.Equal((int)SigUIErrors.UNKNOWN, (int)Sign("{not base64}", Listed)["status_code"]);
        }

        [Fact]
        public void An_unlisted_origin_is_refused()
        {
            var answer = Sign(Packet(1, 1, "RS256", Encoding.ASCII.GetBytes("document")), "https://elsewhere.test");

            Assert.Equal((int)SigUIErrors.UNKNOWN, (int)answer["status_code"]);
            Assert.Contains("Access is not allowed to the Signing hub.", (string)answer["message"]);
            Assert.False((bool)_host.PostWithHeaders("SigningHub", "GetHubVersion", Origin("https://elsewhere.test"))["Result"]["IsSuccess"]);
        }

        [Fact]
        public void GetHubVersion_gives_the_host_version_to_a_listed_origin()
        {
            // the host run as the README runs it (mono ElbeMex.Hub.exe), from a folder whose exe config names this PR service
            string folder = Path.Combine(_devices, "host");
            Directory.CreateDirectory(folder);
            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            string config = Path.Combine(folder, "ElbeMex.Hub.exe.config");
            File.WriteAllText(config, File.ReadAllText(config).Replace("key=\"PRServicePortNumberRange\" value=\"", $"key=\"PRServicePortNumberRange\" value=\"{ProxyClient.PortNumberRange},"));
            string url = $"http://127.0.0.1:{HubHost.FreePort()}/";
            using (var process = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(folder, "ElbeMex.Hub.exe")}\" {url}") { UseShellExecute = false }))
            {
                try
                {
                    JToken result = null;
                    for (var deadline = DateTime.UtcNow.AddSeconds(30); result == null; Thread.Sleep(100))
                    {
                        try { result = Post(url, "GetHubVersion")["Result"]; }
                        catch (WebException) when (DateTime.UtcNow < deadline && !process.HasExited) { }
                    }

                    Assert.True((bool)result["IsSuccess"], (string)result["ErrorDescription"]);
                    Assert.Equal(typeof(global::ElbeMex.HubHost.Program).Assembly.GetName().Version.ToString(), (string)result["Version"]);
                }
                finally
                {
                    process.Kill();
                    process.WaitForExit();
                }
            }
        }

        private static JObject Post(string url, string method)
        {
            using (var client = new WebClient())
            {
                client.Headers["Origin"] = Listed;
                return JObject.Parse(client.UploadString($"{url}signalr/SigningHub/{method}", "[]"));
            }
        }

        private JToken Sign(string packet, string origin)
        {
            var answer = _host.PostWithHeaders("SigningHub", "RequestToSign", Origin(origin), packet);
            Assert.True(answer["Error"] == null, (string)answer["Error"]);
            return answer["Result"];
        }

        /// <summary>Calls RequestToSign and, once its dialog shows, acts on it on the dialog's own thread.</summary>
        private JToken SignWithDialog(string packet, Action<Form> user)
        {
            Exception failure = null;
            var driver = Task.Run(() =>
            {
                for (var deadline = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < deadline; Thread.Sleep(50))
                {
                    var form = Application.OpenForms.OfType<SignatureConfirmationUI>().FirstOrDefault(f => f.Visible);
                    if (form == null) continue;
                    Thread.Sleep(200);
                    form.Invoke((Action)(() => { try { user(form); } catch (Exception e) { failure = e; form.Close(); } }));
                    return;
                }
                failure = new TimeoutException("the signing dialog did not show");
            });
            var answer = Sign(packet, Listed);
            driver.Wait();
            if (failure != null) throw new Exception("on the dialog: " + failure.Message, failure);
            return answer;
        }

        private static void Confirm(Form form, string pin)
        {
            form.Controls["pinTextBox"].Text = pin;
            Click(form, "signButton");
        }

        private static void Click(Form form, string button) => ((Button)form.Controls[button]).PerformClick();

        private static WebHeaderCollection Origin(string origin) => new WebHeaderCollection { ["Origin"] = origin };

        private static string Packet(int requestType, int version, string algorithm, params byte[][] payloads)
        {
            string json = JsonConvert.SerializeObject(new
            {
                requestType, version, algorithm, flags = 0,
                payloads = payloads.Select((p, i) => new { ID = "doc-" + (i + 1), payload = Convert.ToBase64String(p) })
            });
            return Convert.ToBase64String(Encoding.ASCII.GetBytes(json));
        }

        /// <summary>A card in the reader with one signing key container (RSA 2048, self-signed, non-repudiation).</summary>
        private X509Certificate2 InsertCard(string atr)
        {
            string reader = Path.Combine(_devices, "readers", Reader);
            Directory.CreateDirectory(reader);
            File.WriteAllText(Path.Combine(reader, "card.json"), new JObject
            {
                ["atr"] = atr.Replace(" ", ""), ["serialNumber"] = "0A1B2C3D", ["cardType"] = "PIV",
                ["userPin"] = Pin, ["userPinTriesLeft"] = 3, ["userPinMaxTries"] = 3
            }.ToString());

            return HubHost.WriteKeyContainer(reader, "sign_container", "CN=Sim Signer", 30, new KeyUsage(KeyUsage.NonRepudiation | KeyUsage.DigitalSignature));
        }
    }
}
