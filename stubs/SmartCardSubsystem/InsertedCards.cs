// Stands in for the Windows smart-card subsystem as the signing dialog sees it: the readers holding a card and the
// card's ATR (winscard SCardListReaders/SCardStatus) and the card's certificates with their key containers (as Windows
// propagates them). Reads the simulated devices folder (HSWinSCard.SimulatedDevices.Folder; format in
// stubs/HSSmartCardAPI/AgnosticSmartCard.cs) and hands it to the native stand-in HSSCardCrypto in the environment
// variable SimulatedDevicesFolder, as each listing comes before a signing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using HSWinSCard;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.OpenSsl;

namespace SmartCardSubsystem
{
    public class InsertedCard
    {
        public string ReaderName { get; set; }
        public byte[] ATR { get; set; }
        public X509Certificate2 Certificate { get; set; }
        public string KeyContainer { get; set; }
    }

    public static class InsertedCards
    {
        /// <summary>Each reader with a card, with the card's signing certificate (non-repudiation first).</summary>
        public static List<InsertedCard> List()
        {
            var cards = new List<InsertedCard>();
            Environment.SetEnvironmentVariable("SimulatedDevicesFolder", SimulatedDevices.Folder);
            string readers = SimulatedDevices.ReadersFolder;
            if (!Directory.Exists(readers)) return cards;
            foreach (string reader in Directory.GetDirectories(readers).OrderBy(d => d, StringComparer.Ordinal))
            {
                string cardFile = Path.Combine(reader, SimulatedDevices.CardFile);
                if (!File.Exists(cardFile)) continue;
                var card = JObject.Parse(File.ReadAllText(cardFile));
                string atr = (string)card.GetValue("ATR", StringComparison.OrdinalIgnoreCase) ?? string.Empty;
                var certs = Directory.GetFiles(reader, "*.cer").OrderBy(f => f, StringComparer.Ordinal)
                    .Where(f => File.Exists(Path.ChangeExtension(f, ".key.pem")))
                    .Select(f => new { File = f, Cert = ReadPem(f) })
                    .OrderBy(c => Usage(c.Cert, X509KeyUsageFlags.NonRepudiation) ? 0 : Usage(c.Cert, X509KeyUsageFlags.DigitalSignature) ? 1 : 2)
                    .ToList();
                cards.Add(new InsertedCard
                {
                    ReaderName = Path.GetFileName(reader),
                    ATR = Enumerable.Range(0, atr.Replace(" ", "").Length / 2).Select(i => Convert.ToByte(atr.Replace(" ", "").Substring(i * 2, 2), 16)).ToArray(),
                    Certificate = certs.FirstOrDefault()?.Cert,
                    KeyContainer = certs.Count > 0 ? Path.GetFileNameWithoutExtension(certs[0].File) : null
                });
            }
            return cards;
        }

        private static X509Certificate2 ReadPem(string file)
        {
            using (var reader = File.OpenText(file))
                return new X509Certificate2(new PemReader(reader).ReadPemObject().Content);
        }

        private static bool Usage(X509Certificate2 cert, X509KeyUsageFlags flag)
        {
            var ext = cert.Extensions.OfType<X509KeyUsageExtension>().FirstOrDefault();
            return ext != null && (ext.KeyUsages & flag) != 0;
        }
    }
}
