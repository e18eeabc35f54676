extern alias ia;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Diagnostics;
using Diagnostics.Abstractions;
using Diagnostics.Enums;
using Diagnostics.Providers;
using ElbeMex.InternetIA;
using ElbeMex.InternetIA.Exceptions;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Xunit;

namespace ElbeMex.Hub.Tests
{
    // The pipe name is the user's and session's (WTS): the tests that use it run one after another, in this class.
    public class InternetIaTests : IDisposable
    {
        private readonly string _devices = Path.Combine(Path.GetTempPath(), "ia-tests-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(_devices)) Directory.Delete(_devices, true);
        }

        [Fact]
        public async Task SignChallenge_is_signed_by_the_Identity_Agent_with_the_card_authentication_key()
        {
            var certificate = InsertCard("Reader 1", "555000111222");
            ElbeMex.InternetIA.Responses.IaSignChallengeResponse response;
            using (var stop = new CancellationTokenSource())
            {
                var agent = ia::IdentityAgent.Program.Serve(_devices, stop.Token);
                response = await new PipeHandler().SignChallengeWithIAAsync("challenge-42");
                stop.Cancel();
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => agent);
            }

            Assert.True(response.IsSuccess, response.ErrorDescription);
            Assert.Equal("555000111222", response.Uuid);
            Assert.Equal("Reader 1", response.CardReader);
            Assert.True(certificate.GetRSAPublicKey().VerifyData(Encoding.UTF8.GetBytes("challenge-42"),
                Convert.FromBase64String(response.SignedChallenge), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }

        [Fact]
        public async Task No_Identity_Agent_gives_ERR_NO_IA_after_the_configured_connect_time()
        {
            var watch = Stopwatch.StartNew();

            var e = await Assert.ThrowsAsync<SignChallengeException>(() => new PipeHandler().SignChallengeWithIAAsync("challenge"));

            Assert.Equal(ErrorCodes.ERR_NO_IA, e.ErrorCode);
            Assert.InRange(watch.ElapsedMilliseconds, 900, 5000); // CmsTimeAllowedForIAConnectAttempt = 1 (App.config)
        }

        [Fact]
        public async Task Analytics_leaves_out_a_provider_that_fails_and_maps_the_rest()
        {
            var providers = new IAnalyticsDataProvider[]
            {
                new OperatingSystemAnalyticsDataProvider(new WmiAsOnMono()),
                new PrinterAnalyticsDataProvider(new MagicardRegistry())
            };

            var data = await new Analytics(new Factory(providers)).GetData();
            var analytics = AnalyticsDataMapper.ToAnalyticsData(data);

            Assert.Equal(new[] { "Printers" }, data.Keys.ToArray());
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

        // A card in the simulated reader: card.json naming its AUTHCA container, the container's key and certificate.
        private X509Certificate2 InsertCard(string reader, string uuid)
        {
            var folder = Path.Combine(_devices, "readers", reader);
            Directory.CreateDirectory(folder);
            var container = $"spine_auth_{uuid}_20260101000000";
            File.WriteAllText(Path.Combine(folder, "card.json"),
                "{\"atr\":\"3B7D96\",\"serialNumber\":\"0A1B2C3D\",\"cardType\":\"Gemalto\",\"containers\":[{\"name\":\"" + container + "\",\"certificateType\":\"AUTHCA\"}]}");

            var generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            AsymmetricCipherKeyPair keys = generator.GenerateKeyPair();
            var certificateGenerator = new X509V3CertificateGenerator();
            var name = new X509Name($"CN={uuid},OU=People,O=garradex");
            certificateGenerator.SetSerialNumber(BigInteger.One);
            certificateGenerator.SetIssuerDN(name);
            certificateGenerator.SetSubjectDN(name);
            certificateGenerator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            certificateGenerator.SetNotAfter(DateTime.UtcNow.AddDays(1));
            certificateGenerator.SetPublicKey(keys.Public);
            var certificate = certificateGenerator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", keys.Private));

            WritePem(Path.Combine(folder, container + ".key.pem"), new Pkcs8Generator(keys.Private));
            WritePem(Path.Combine(folder, container + ".cer"), certificate);
            return new X509Certificate2(certificate.GetEncoded());
        }

        private static void WritePem(string path, object value)
        {
            using (var writer = new StreamWriter(path))
            {
                new PemWriter(writer).WriteObject(value);
            }
        }
    }
}
