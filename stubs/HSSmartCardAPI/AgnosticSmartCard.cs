// Stand-in for the vendor library HSSmartCardAPI (AgnosticSmartCard over the card minidrivers), working on the
// simulated devices folder (HSWinSCard.SimulatedDevices.Folder: the hub appSetting SimulatedDevicesFolder).
//
// THE SIMULATED DEVICES FOLDER
//   readers/<reader name>/                   a smart-card reader (HSWinSCard lists it)
//   readers/<reader name>/card.json          the card in it; no card.json = an empty reader
//   readers/<reader name>/<container>.key.pem  a key container's private key: PKCS#8 PEM, unencrypted
//   readers/<reader name>/<container>.cer    that container's certificate: PEM
//   (a container of an applet other than Agile: <container>.<applet>.key.pem / .cer; each applet of a dual-applet
//   card has its own containers, and the same name may be in both)
//   printers/<printer name>/printer.json     a card printer (stubs/HSUtils/PrinterInterface.cs)
//   printers/<printer name>/printed/<yyyyMMddHHmmssfff>.json  what each print put on a card
// card.json (Newtonsoft; names are read in any case, written camelCase; all but atr/serialNumber/cardType optional):
//   { "atr": "3B7D96...", "serialNumber": "0A1B2C3D", "cardSeries": "Series8",
//     "cardType": "Gemalto" | "Oberthur" | "PIV",     (ExternalServices.Model.Types.CardType)
//     "cardTypeName": "IDPrime MD 840",               (the type string sent to the CMS)
//     "userPin": "1234", "userPinTriesLeft": 3, "userPinMaxTries": 3,
//     "adminPin": "...", "adminPinTriesLeft": 10, "adminPinMaxTries": 10,  (PIV: base64 of the admin key bytes)
//     "factoryUserPin": "0000",
//     "applets": ["Compatibility", "Agile"], "activeApplet": "Agile",       (ExternalServices.Model.Types.AppletType)
//     "context": "<base64>",                          (PIV card context)
//     "containers": [ { "name": "spine_auth_<uuid>_<date>", "applet": "Agile", "certificateType": "AUTHCA" } ] }
// A PIN whose tries left reach 0 is blocked; a right PIN resets its tries to the maximum. Unblocking the user PIN
// takes the admin PIN. Locking the card blocks the user PIN. A card with no key container is blank.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HSUtils;
using HSWinSCard;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using PemObject = Org.BouncyCastle.Utilities.IO.Pem.PemObject;

namespace HSSmartCardAPI
{
    public interface ISmartCard
    {
        SmartCardInfo CardInfo { get; }
    }

    public class KeyContainerInfo
    {
        public string Name { get; set; }
        public string Applet { get; set; }
        public string CertificateType { get; set; }
    }

    public class SmartCardInfo
    {
        public string Atr { get; set; }
        public string SerialNumber { get; set; }
        public string CardSeries { get; set; }
        public string CardType { get; set; }
        public string CardTypeName { get; set; }
        public string UserPin { get; set; }
        public int UserPinTriesLeft { get; set; } = 3;
        public int UserPinMaxTries { get; set; } = 3;
        public string AdminPin { get; set; }
        public int AdminPinTriesLeft { get; set; } = 10;
        public int AdminPinMaxTries { get; set; } = 10;
        public string FactoryUserPin { get; set; }
        public List<string> Applets { get; set; } = new List<string>();
        public string ActiveApplet { get; set; }
        public string Context { get; set; }
        public List<KeyContainerInfo> Containers { get; set; } = new List<KeyContainerInfo>();
    }

    public class AgnosticSmartCard : ISmartCard
    {
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            Formatting = Formatting.Indented
        };
        private static readonly object FileLock = new object();
        private readonly string _folder;

        public AgnosticSmartCard(SCardReaderAttribs readerAttributes)
        {
            _folder = SimulatedDevices.ReaderFolder(readerAttributes.CardReaderName);
        }

        public SmartCardInfo CardInfo { get; private set; }

        private string CardPath => Path.Combine(_folder, SimulatedDevices.CardFile);
        private string KeyPath(string container) => Path.Combine(_folder, container + ".key.pem");
        private string CertPath(string container) => Path.Combine(_folder, container + ".cer");
        private static string FileName(string container, string applet) => applet == null || applet == "Agile" ? container : container + "." + applet;
        private static string FileName(KeyContainerInfo c) => FileName(c.Name, c.Applet);
        private static bool InActiveApplet(KeyContainerInfo c, SmartCardInfo card) => c.Applet == null || c.Applet == card.ActiveApplet;

        public CommonReturnCode Initialize()
        {
            return Use(card => string.IsNullOrEmpty(card.SerialNumber) || string.IsNullOrEmpty(card.CardType)
                ? CommonReturnCode.CARD_UNREADABLE : CommonReturnCode.SUCCESS, false);
        }

        public CommonReturnCode VerifyUserPin(string pin, out int triesLeft)
        {
            int left = 0;
            var rc = Use(card => { var r = CheckUserPin(card, pin); left = card.UserPinTriesLeft; return r; }, true);
            triesLeft = left;
            return rc;
        }

        public CommonReturnCode ChangeUserPin(string oldPin, string newPin)
        {
            return Use(card =>
            {
                if (string.IsNullOrEmpty(newPin)) return CommonReturnCode.INVALID_PARAMETER;
                var rc = CheckUserPin(card, oldPin);
                if (rc == CommonReturnCode.SUCCESS) card.UserPin = newPin;
                return rc;
            }, true);
        }

        public CommonReturnCode ChangeAdminPin(string oldPin, string newPin)
        {
            return Use(card =>
            {
                if (string.IsNullOrEmpty(newPin)) return CommonReturnCode.INVALID_PARAMETER;
                var rc = CheckAdminPin(card, oldPin);
                if (rc == CommonReturnCode.SUCCESS) card.AdminPin = newPin;
                return rc;
            }, true);
        }

        public CommonReturnCode UnblockUserPin(string adminPin, string newUserPin)
        {
            return Use(card =>
            {
                if (string.IsNullOrEmpty(newUserPin)) return CommonReturnCode.INVALID_PARAMETER;
                var rc = CheckAdminPin(card, adminPin);
                if (rc != CommonReturnCode.SUCCESS) return rc;
                card.UserPin = newUserPin;
                card.UserPinTriesLeft = card.UserPinMaxTries;
                return rc;
            }, true);
        }

        /// <summary>Blocks the user PIN until it is unblocked with the admin PIN.</summary>
        public CommonReturnCode Lock()
        {
            return Use(card => { card.UserPinTriesLeft = 0; return CommonReturnCode.SUCCESS; }, true);
        }

        public CommonReturnCode SelectApplet(string applet)
        {
            return Use(card =>
            {
                if (!card.Applets.Contains(applet, StringComparer.OrdinalIgnoreCase)) return CommonReturnCode.NOT_SUPPORTED;
                card.ActiveApplet = applet;
                return CommonReturnCode.SUCCESS;
            }, true);
        }

        /// <summary>Makes an RSA key pair in a new container of the active applet and a PKCS#10 request (PEM) for it.</summary>
        public CommonReturnCode GenerateKeyPairAndCsr(string userPin, string container, int keySize, string subjectDn, out string csrPem)
        {
            string pem = null;
            var rc = Use(card =>
            {
                if (string.IsNullOrEmpty(container) || keySize < 512) return CommonReturnCode.INVALID_PARAMETER;
                var r = CheckUserPin(card, userPin);
                if (r != CommonReturnCode.SUCCESS) return r;
                var generator = new RsaKeyPairGenerator();
                generator.Init(new KeyGenerationParameters(new SecureRandom(), keySize));
                AsymmetricCipherKeyPair pair = generator.GenerateKeyPair();
                var csr = new Pkcs10CertificationRequest("SHA256WITHRSA", new X509Name(subjectDn), pair.Public, null, pair.Private);
                string file = FileName(container, card.ActiveApplet);
                File.WriteAllText(KeyPath(file), Pem(new Pkcs8Generator(pair.Private).Generate()));
                File.Delete(CertPath(file));
                card.Containers.RemoveAll(c => c.Name == container && InActiveApplet(c, card));
                card.Containers.Add(new KeyContainerInfo { Name = container, Applet = card.ActiveApplet });
                pem = Pem(new PemObject("NEW CERTIFICATE REQUEST", csr.GetEncoded())).TrimEnd();
                return CommonReturnCode.SUCCESS;
            }, true);
            csrPem = pem;
            return rc;
        }

        /// <summary>Stores a DER certificate in the container whose key it certifies.</summary>
        public CommonReturnCode ImportCertificate(string userPin, string container, byte[] certificate, string certificateType)
        {
            return Use(card =>
            {
                var r = CheckUserPin(card, userPin);
                if (r != CommonReturnCode.SUCCESS) return r;
                var entry = card.Containers.FirstOrDefault(c => c.Name == container && InActiveApplet(c, card));
                if (entry == null || !File.Exists(KeyPath(FileName(entry)))) return CommonReturnCode.NOT_FOUND;
                X509Certificate cert = new X509CertificateParser().ReadCertificate(certificate);
                if (cert == null || !cert.GetPublicKey().Equals(PublicOf(ReadKey(FileName(entry))))) return CommonReturnCode.INVALID_PARAMETER;
                File.WriteAllText(CertPath(FileName(entry)), Pem(new PemObject("CERTIFICATE", cert.GetEncoded())).TrimEnd());
                entry.CertificateType = certificateType;
                return CommonReturnCode.SUCCESS;
            }, true);
        }

        /// <summary>The DER certificate of a container, null when it has none.</summary>
        public CommonReturnCode ReadCertificate(KeyContainerInfo container, out byte[] certificate)
        {
            string path = CertPath(FileName(container));
            certificate = null;
            if (!File.Exists(path)) return CommonReturnCode.NOT_FOUND;
            using (var reader = new StringReader(File.ReadAllText(path)))
                certificate = new PemReader(reader).ReadPemObject()?.Content;
            return certificate == null ? CommonReturnCode.CARD_UNREADABLE : CommonReturnCode.SUCCESS;
        }

        public CommonReturnCode DeleteKeyContainer(string userPin, string container)
        {
            return Use(card =>
            {
                var r = CheckUserPin(card, userPin);
                if (r != CommonReturnCode.SUCCESS) return r;
                var removed = card.Containers.FirstOrDefault(c => c.Name == container && InActiveApplet(c, card));
                if (!card.Containers.Remove(removed)) return CommonReturnCode.NOT_FOUND;
                File.Delete(KeyPath(FileName(container, removed.Applet)));
                File.Delete(CertPath(FileName(container, removed.Applet)));
                return CommonReturnCode.SUCCESS;
            }, true);
        }

        /// <summary>Removes the containers of the active applet, or of every applet when allApplets.</summary>
        public CommonReturnCode DeleteAllKeyContainers(string userPin, bool allApplets)
        {
            return Use(card =>
            {
                var r = CheckUserPin(card, userPin);
                if (r != CommonReturnCode.SUCCESS) return r;
                foreach (var c in card.Containers.Where(c => allApplets || c.Applet == card.ActiveApplet).ToList())
                {
                    card.Containers.Remove(c);
                    File.Delete(KeyPath(FileName(c)));
                    File.Delete(CertPath(FileName(c)));
                }
                return CommonReturnCode.SUCCESS;
            }, true);
        }

        /// <summary>The names of the containers whose key file is missing or does not match their certificate.</summary>
        public CommonReturnCode FindDamagedContainers(out List<string> damaged)
        {
            var list = new List<string>();
            var rc = Use(card =>
            {
                foreach (var c in card.Containers)
                {
                    try
                    {
                        var key = ReadKey(FileName(c));
                        if (ReadCertificate(c, out byte[] der) == CommonReturnCode.SUCCESS
                            && !new X509CertificateParser().ReadCertificate(der).GetPublicKey().Equals(PublicOf(key)))
                            list.Add(c.Name);
                    }
                    catch (Exception) { list.Add(c.Name); }
                }
                return CommonReturnCode.SUCCESS;
            }, false);
            damaged = list;
            return rc;
        }

        public CommonReturnCode GetCardContext(out byte[] context)
        {
            byte[] data = null;
            var rc = Use(card =>
            {
                if (string.IsNullOrEmpty(card.Context)) return CommonReturnCode.NOT_SUPPORTED;
                data = Convert.FromBase64String(card.Context);
                return CommonReturnCode.SUCCESS;
            }, false);
            context = data;
            return rc;
        }

        private static CommonReturnCode CheckUserPin(SmartCardInfo card, string pin)
        {
            if (card.UserPinTriesLeft <= 0) return CommonReturnCode.PIN_BLOCKED;
            if (pin != null && pin == card.UserPin)
            {
                card.UserPinTriesLeft = card.UserPinMaxTries;
                return CommonReturnCode.SUCCESS;
            }
            card.UserPinTriesLeft--;
            return card.UserPinTriesLeft == 0 ? CommonReturnCode.PIN_BLOCKED : CommonReturnCode.PIN_INCORRECT;
        }

        private static CommonReturnCode CheckAdminPin(SmartCardInfo card, string pin)
        {
            if (card.AdminPinTriesLeft <= 0) return CommonReturnCode.PIN_BLOCKED;
            if (pin != null && pin == card.AdminPin)
            {
                card.AdminPinTriesLeft = card.AdminPinMaxTries;
                return CommonReturnCode.SUCCESS;
            }
            card.AdminPinTriesLeft--;
            return card.AdminPinTriesLeft == 0 ? CommonReturnCode.PIN_BLOCKED : CommonReturnCode.PIN_INCORRECT;
        }

        /// <summary>Reads card.json, runs the operation, and writes the card back when it may have changed it.</summary>
        private CommonReturnCode Use(Func<SmartCardInfo, CommonReturnCode> operation, bool writes)
        {
            lock (FileLock)
            {
                if (!File.Exists(CardPath)) return CommonReturnCode.CARD_NOT_PRESENT;
                SmartCardInfo card;
                try
                {
                    card = JsonConvert.DeserializeObject<SmartCardInfo>(File.ReadAllText(CardPath), JsonSettings);
                }
                catch (JsonException)
                {
                    return CommonReturnCode.CARD_UNREADABLE;
                }
                if (card == null) return CommonReturnCode.CARD_UNREADABLE;
                var rc = operation(card);
                if (writes) File.WriteAllText(CardPath, JsonConvert.SerializeObject(card, JsonSettings));
                CardInfo = card;
                return rc;
            }
        }

        private AsymmetricKeyParameter ReadKey(string container)
        {
            using (var reader = new StringReader(File.ReadAllText(KeyPath(container))))
                return PrivateKeyFactory.CreateKey(new PemReader(reader).ReadPemObject().Content);
        }

        private static AsymmetricKeyParameter PublicOf(AsymmetricKeyParameter key)
        {
            var rsa = (RsaPrivateCrtKeyParameters)key;
            return new RsaKeyParameters(false, rsa.Modulus, rsa.PublicExponent);
        }

        private static string Pem(PemObject pem)
        {
            using (var writer = new StringWriter())
            {
                new PemWriter(writer).WriteObject(pem);
                return writer.ToString();
            }
        }
    }
}
