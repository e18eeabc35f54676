// Stand-in for the CMS back-end web service: the records it keeps and what each service does with them.
// Written from what ExternalServices.CMS (src/ExternalServices.CMS, CmsAdapter/Cms) sends and reads; JSON names are those of the
// client's models (src/ExternalServices.Model/CmsData). Records are JObjects in memory, seeded from a JSON file and,
// when asked, written back to it after each change. Seed / persisted file format:
//   { "devices": [ { "serialNumber": "...", "uuId": "0" (or the owner's uuid), "statusId": 1,
//                    "initialSoPin": "<factory SO PIN, clear; PIV: base64 admin key>",
//                    "soPin": "<SO PIN the CMS set on the card, clear; null = still the factory one>",
//                    "smartCardDevicesId": 1, "smartCardType": "...", "atrResponse": "...", "printStatus": null,
//                    "printedForUuId": "<whom the card was printed for>", ... any other CardDetails member } ],
//     "certificates": [ { "certSerialNo": "<lowercase hex>", "caName": "authca"|"ccca", "deviceSerialNo": "...",
//                         "uuid": "...", "containerName": "...", "appletType": "...", "collectedStatus": 2,
//                         "keyContainerStatus": 0, "csrSequenceNo": 1, "certificateStr": "<base64 DER>",
//                         "revoked": true (after submitRemoteCancel) } ] }
// Only devices listed there are known (a real CMS knows cards from the maker's import): an unknown serial number
// is "not in the database". SO PINs leave the store only encrypted with the RSA public key of the request
// (RSA XML public key, PKCS#1 v1.5 over the UTF-8 bytes, base64), except initialSoPin, which the client takes in clear.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CmsBackend
{
    public sealed class CmsStore
    {
        // values of ExternalServices.Model.Constants.Constants the back end acts on
        private const int StatusUnassigned = 1;
        private const int StatusCancelled = 5;
        private const int CertDeleted = -2;
        private const int ErrAssociatedWithAnotherUser = 501;   // SMART_CARD_ASSOCIATED_WITH_ANOTHER_USER
        private const int ErrNotFound = 404;
        private const int ErrBadRequest = 400;

        // request members that describe the call, not the card: never stored
        private static readonly HashSet<string> NotStored = new HashSet<string>
        {
            "contextInfo", "publicKey", "soPin", "oldSoPin", "initialSoPin", "factorySoPin", "errorId", "errorMessage",
            "errorType", "serialNumber", "smartCardDevicesId", "uuId", "printedForUuId"
        };

        private static readonly string[] CertificateInfoMembers =
        {
            "certSerialNo", "caName", "deviceSerialNo", "collectedStatus", "uuid", "containerName", "keyContainerStatus",
            "appletType", "keyContainerDate"
        };

        private readonly object _lock = new object();
        private readonly string _file;
        private readonly bool _persist;
        private readonly List<JObject> _devices = new List<JObject>();
        private readonly List<JObject> _certificates = new List<JObject>();
        // made once a process, at the first start (2048-bit keys take seconds on Mono)
        private static readonly Lazy<TestCa> SharedCa = new Lazy<TestCa>(() => new TestCa("authca", "ccca"));
        private readonly TestCa _ca = SharedCa.Value;
        private static readonly RandomNumberGenerator Rng = RandomNumberGenerator.Create();

        public CmsStore(string seedFile, bool persist)
        {
            _file = seedFile;
            _persist = persist && seedFile != null;
            if (seedFile != null && File.Exists(seedFile))
            {
                JObject seed;
                using (var reader = new JsonTextReader(new StringReader(File.ReadAllText(seedFile))) { DateParseHandling = DateParseHandling.None })
                    seed = JObject.Load(reader);
                _devices.AddRange((seed["devices"] as JArray ?? new JArray()).OfType<JObject>());
                _certificates.AddRange((seed["certificates"] as JArray ?? new JArray()).OfType<JObject>());
                foreach (var d in _devices.Where(d => d["uuId"] == null || d["uuId"].Type == JTokenType.Null))
                    d["uuId"] = "0";
            }
        }

        public TestCa Ca => _ca;

        /// <summary>The records as the seed file holds them.</summary>
        public JObject Snapshot()
        {
            lock (_lock)
                return new JObject(new JProperty("devices", new JArray(_devices.Select(d => d.DeepClone()))),
                    new JProperty("certificates", new JArray(_certificates.Select(c => c.DeepClone()))));
        }

        /// <summary>Runs one service call; returns the reply body, or null for an unknown service.</summary>
        public string Call(string service, JObject req)
        {
            lock (_lock)
            {
                string reply;
                switch (service)
                {
                    case "getSmartCardDevice": reply = GetSmartCardDevice(req); break;
                    case "getSmartCardDeviceSdw": reply = GetSmartCardDeviceSdw(req); break;
                    case "saveSmartCardDevice": reply = SaveSmartCardDevice(req); break;
                    case "updateSmartCardDevice": reply = UpdateSmartCardDevice(req); break;
                    case "updateSmartCardDeviceStatus": reply = UpdateSmartCardDeviceStatus(req); break;
                    case "submitCSR": reply = SubmitCsr(req); break;
                    case "getCsrStatus": reply = GetCsrStatus(req); break;
                    case "updateCertCollectionStatus": reply = UpdateCertCollectionStatus(req); break;
                    case "getCertificateDetails": reply = GetCertificateDetails(req); break;
                    case "submitRemoteCancel": reply = SubmitRemoteCancel(req); break;
                    case "getFactorySoPin": reply = GetFactorySoPin(req); break;
                    case "logClientMessage": reply = LogClientMessage(req); break;
                    default: return null;
                }
                if (_persist)
                    File.WriteAllText(_file, Snapshot().ToString(Formatting.Indented));
                return reply;
            }
        }

        // ---- devices ----

        private string GetSmartCardDevice(JObject req)
        {
            var device = Device(Str(req, "serialNumber"));
            var uuid = Str(req, "uuId");
            if (device == null || (uuid != null && uuid != Str(device, "uuId")))
                return "[]";   // not in the database
            var view = View(device, 0);
            var publicKey = Str(req, "publicKey");
            if (publicKey != null)
            {
                var encrypted = Encrypt(CurrentSoPin(device), publicKey);
                if (encrypted == null)
                    return new JArray(Error(ErrBadRequest, "publicKey is not an RSA public key")).ToString(Formatting.None);
                view["soPin"] = encrypted;
            }
            return new JArray(view).ToString(Formatting.None);
        }

        private string GetSmartCardDeviceSdw(JObject req)
        {
            var device = Device(Str(req, "serialNumber"));
            if (device?["printStatus"] == null || device["printStatus"].Type == JTokenType.Null)
                return "";   // not printed
            return new JObject(new JProperty("uuId", device["printedForUuId"] ?? device["uuId"]), new JProperty("errorId", 0),
                new JProperty("errorMessage", null), new JProperty("printStatus", device["printStatus"])).ToString(Formatting.None);
        }

        private string SaveSmartCardDevice(JObject req)
        {
            var device = Device(Str(req, "serialNumber"));
            if (device == null)
                return Error(ErrNotFound, "Smartcard device is not known to the CMS").ToString(Formatting.None);
            if (Assigned(device))
            {
                var refused = Error(ErrAssociatedWithAnotherUser, "Smartcard is associated with another user");
                refused["uuId"] = device["uuId"];
                return refused.ToString(Formatting.None);
            }
            var statusId = (int?)req["statusId"] ?? 0;
            var publicKey = Str(req, "publicKey");
            string oldSoPin = null, newSoPin = null;
            if (statusId == StatusUnassigned)
            {
                // a new issuance begins: the CMS picks the SO PIN the client is to set on the card
                if (publicKey == null || Encrypt("", publicKey) == null)
                    return Error(ErrBadRequest, "publicKey is required to return the SO PIN").ToString(Formatting.None);
                oldSoPin = Str(device, "soPin");
                newSoPin = NewSoPinLike(Str(device, "initialSoPin"));
                device["oldSoPin"] = oldSoPin;
                device["soPin"] = newSoPin;
            }
            Store(device, req);
            device["uuId"] = "0";
            if (device["smartCardDevicesId"] == null || device["smartCardDevicesId"].Type == JTokenType.Null)
                device["smartCardDevicesId"] = (long)_devices.Select(d => (double?)d["smartCardDevicesId"] ?? 0).DefaultIfEmpty().Max() + 1;
            var view = View(device, 0);
            if (newSoPin != null)
            {
                view["initialSoPin"] = device["initialSoPin"];
                view["soPin"] = Encrypt(newSoPin, publicKey);
                view["oldSoPin"] = oldSoPin == null ? null : Encrypt(oldSoPin, publicKey);
            }
            return view.ToString(Formatting.None);
        }

        private string UpdateSmartCardDevice(JObject req)
        {
            var device = Device(Str(req, "serialNumber"));
            if (device == null)
                return Error(ErrNotFound, "Smartcard device is not known to the CMS").ToString(Formatting.None);
            if ((string)req.SelectToken("contextInfo.operation") == "2000")
            {
                // the client could not set the SO PIN it was given: the card keeps the one it had
                device["soPin"] = device["oldSoPin"];
                device["oldSoPin"] = null;
                return View(device, 0).ToString(Formatting.None);
            }
            var uuid = Str(req, "uuId");
            if (Assigned(device) && uuid != Str(device, "uuId"))
                return Error(ErrAssociatedWithAnotherUser, "Smartcard is associated with another user").ToString(Formatting.None);
            Store(device, req);
            if (uuid != null)
                device["uuId"] = uuid;
            if (Str(req, "factorySoPin") != null)
            {
                // the card has been given its factory SO PIN back
                device["initialSoPin"] = req["factorySoPin"];
                device["soPin"] = null;
            }
            return View(device, 0).ToString(Formatting.None);
        }

        private string UpdateSmartCardDeviceStatus(JObject req)
        {
            var device = Device(Str(req, "serialNo"));
            if (device == null)
                return Error(ErrNotFound, "Smartcard device is not known to the CMS").ToString(Formatting.None);
            var uuid = Str(req, "uuId");
            if (Assigned(device) && uuid != null && uuid != "0" && uuid != Str(device, "uuId"))
                return Error(ErrAssociatedWithAnotherUser, "Smartcard is associated with another user").ToString(Formatting.None);
            var statusId = (int?)req["statusId"] ?? 0;
            var transStatusId = (int?)req["transStatusId"] ?? 0;
            if (statusId != 0)
                device["statusId"] = statusId;
            if (transStatusId != 0)
                device["transStatusId"] = transStatusId;
            foreach (var name in new[] { "reason", "cardLayout", "printStatus", "certificateExpiryDate", "certificateExpiryStr" })
                if (req[name] != null && req[name].Type != JTokenType.Null)
                    device[name] = req[name].DeepClone();
            if (uuid != null)
                device["uuId"] = uuid;
            if (req["printStatus"] != null && req["printStatus"].Type != JTokenType.Null && Assigned(device))
                device["printedForUuId"] = device["uuId"];   // the shadow table keeps whom the card was printed for
            if (statusId == StatusCancelled && uuid == "0")
            {
                // cancelled: the card is back to its factory SO PIN and belongs to nobody
                device["soPin"] = null;
                device["oldSoPin"] = null;
            }
            return View(device, 0).ToString(Formatting.None);
        }

        private string GetFactorySoPin(JObject req)
        {
            var device = Device(Str(req, "serialNumber"));
            if (device == null)
                return Error(ErrNotFound, "Smartcard device is not known to the CMS").ToString(Formatting.None);
            var uuid = Str(req, "uuId");
            if (Assigned(device) && uuid != null && uuid != Str(device, "uuId"))
                return Error(ErrAssociatedWithAnotherUser, "Smartcard is associated with another user").ToString(Formatting.None);
            var view = View(device, 0);
            view["initialSoPin"] = device["initialSoPin"];
            return view.ToString(Formatting.None);
        }

        private string SubmitRemoteCancel(JObject req)
        {
            var device = Device(Str(req, "deviceSerialNo"));
            var uuid = Str(req, "uuId");
            string text;
            var errorId = 0;
            if (device == null)
            {
                errorId = ErrNotFound;
                text = "Revocation request refused: smartcard device is not known to the CMS";
            }
            else if (uuid == null || uuid != Str(device, "uuId"))
            {
                errorId = ErrAssociatedWithAnotherUser;
                text = "Revocation request refused: smartcard is not associated with this user";
            }
            else
            {
                var revoked = 0;
                foreach (var c in _certificates.Where(c => Str(c, "deviceSerialNo") == Str(device, "serialNumber")
                                                           && Str(c, "uuid") == uuid && !((bool?)c["revoked"] ?? false)))
                {
                    c["revoked"] = true;
                    c["revokeComment"] = req["revokeComment"];
                    revoked++;
                }
                device["statusId"] = StatusCancelled;
                device["reason"] = req["revokeComment"];
                text = "Revocation request submitted for " + revoked + " certificate(s)";
            }
            var reply = new JObject(new JProperty("responseString", text), new JProperty("errorId", errorId));
            return new JArray(reply).ToString(Formatting.None);
        }

        // ---- certificates ----

        private string SubmitCsr(JObject req)
        {
            var caName = Str(req, "caName");
            var serial = Str(req, "deviceSerialNo");
            var uuid = Str(req, "uuId");
            var device = Device(serial);
            if (!_ca.Knows(caName))
                return CsrRefused(ErrBadRequest, "Unknown CA name: " + caName);
            if (device == null)
                return CsrRefused(ErrNotFound, "Smartcard device is not known to the CMS");
            if (uuid == null || uuid != Str(device, "uuId"))
                return CsrRefused(ErrAssociatedWithAnotherUser, "Smartcard is not associated with this user");

            Org.BouncyCastle.X509.X509Certificate cert;
            try
            {
                // csr = base64 of the bytes of the CSR's own base64 text (armour and line breaks tolerated)
                var text = Encoding.UTF8.GetString(Convert.FromBase64String(Str(req, "csr") ?? ""));
                var body = string.Concat(text.Split('\n').Where(l => !l.StartsWith("-----")))
                    .Replace("\r", "").Replace(" ", "");
                cert = _ca.Issue(caName, Convert.FromBase64String(body));
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException)
            {
                return CsrRefused(ErrBadRequest, "CSR refused: " + e.Message);
            }

            var sequenceNo = (long)_certificates.Select(c => (double?)c["csrSequenceNo"] ?? 0).DefaultIfEmpty().Max() + 1;
            _certificates.Add(new JObject(
                new JProperty("certSerialNo", Hex(cert.SerialNumber.ToByteArray())),
                new JProperty("caName", caName),
                new JProperty("deviceSerialNo", serial),
                new JProperty("uuid", uuid),
                new JProperty("containerName", req["keyContainerName"]),
                new JProperty("appletType", req["appletType"]),
                new JProperty("collectedStatus", 0),
                new JProperty("keyContainerStatus", 0),
                new JProperty("csrSequenceNo", sequenceNo),
                new JProperty("certificateStr", Convert.ToBase64String(cert.GetEncoded()))));
            return new JObject(new JProperty("csrSequenceNo", sequenceNo), new JProperty("errorId", 0),
                new JProperty("errorMessage", null), new JProperty("status", "SUBMITTED")).ToString(Formatting.None);
        }

        private string GetCsrStatus(JObject req)
        {
            var sequenceNo = (double?)req["csrSequenceNo"];
            var cert = _certificates.FirstOrDefault(c => sequenceNo != null && (double?)c["csrSequenceNo"] == sequenceNo);
            if (cert == null)
                return new JObject(new JProperty("csrSequenceNo", sequenceNo), new JProperty("certificateStr", null),
                    new JProperty("caName", null), new JProperty("status", "UNKNOWN"), new JProperty("errorId", ErrNotFound),
                    new JProperty("errorMessage", "No CSR with this sequence number")).ToString(Formatting.None);
            return new JObject(new JProperty("csrSequenceNo", sequenceNo), new JProperty("certificateStr", cert["certificateStr"]),
                new JProperty("caName", cert["caName"]), new JProperty("status", "ISSUED"), new JProperty("errorId", 0),
                new JProperty("errorMessage", null)).ToString(Formatting.None);
        }

        private string UpdateCertCollectionStatus(JObject req)
        {
            var serialNo = Str(req, "certSerialNo")?.ToLowerInvariant().TrimStart('0');
            var caName = Str(req, "caName");
            var cert = _certificates.FirstOrDefault(c => Str(c, "certSerialNo").TrimStart('0') == serialNo
                                                         && (caName == null || Str(c, "caName") == caName));
            if (cert == null)
                return Error(ErrNotFound, "No certificate with this serial number").ToString(Formatting.None);
            var device = Str(req, "deviceSerialNo");
            if (device != null && device != Str(cert, "deviceSerialNo"))
                return Error(ErrBadRequest, "Certificate was not issued for this smartcard").ToString(Formatting.None);
            cert["collectedStatus"] = (int?)req["collectedStatus"] ?? 0;
            cert["keyContainerStatus"] = (int?)req["keyContainerStatus"] ?? 0;
            foreach (var name in new[] { "uuid", "containerName", "appletType", "keyContainerDate" })
                if (req[name] != null && req[name].Type != JTokenType.Null)
                    cert[name] = req[name].DeepClone();
            var view = CertificateInfo(cert);
            view["errorId"] = 0;
            view["errorMessage"] = null;
            return view.ToString(Formatting.None);
        }

        private string GetCertificateDetails(JObject req)
        {
            var serial = Str(req, "deviceSerialNo");
            var uuid = Str(req, "uuid");
            var appletType = Str(req, "appletType");
            var list = _certificates.Where(c => Str(c, "deviceSerialNo") == serial
                                                && (uuid == null || Str(c, "uuid") == uuid)
                                                && (appletType == null || string.Equals(Str(c, "appletType"), appletType, StringComparison.OrdinalIgnoreCase))
                                                && ((int?)c["collectedStatus"] ?? 0) != CertDeleted)
                .Select(CertificateInfo);
            return new JObject(new JProperty("certificateList", new JArray(list)), new JProperty("errorId", 0),
                new JProperty("errorMessage", null)).ToString(Formatting.None);
        }

        // ---- client log ----

        private string LogClientMessage(JObject req)
        {
            Console.WriteLine("CMS client message {0} ({1}, operation {2}): {3}", req["serverMessageID"],
                req.SelectToken("contextInfo.deviceID"), req.SelectToken("contextInfo.operation"), req["serverMessage"]);
            return new JObject(new JProperty("serverMessageID", req["serverMessageID"]),
                new JProperty("serverMessage", "Client message logged")).ToString(Formatting.None);
        }

        // ---- helpers ----

        private JObject Device(string serial) =>
            serial == null ? null : _devices.FirstOrDefault(d => Str(d, "serialNumber") == serial);

        private static bool Assigned(JObject device)
        {
            var uuid = Str(device, "uuId");
            return uuid != null && uuid != "0";
        }

        private static string CurrentSoPin(JObject device) => Str(device, "soPin") ?? Str(device, "initialSoPin");

        private static void Store(JObject device, JObject req)
        {
            foreach (var p in req.Properties())
                if (!NotStored.Contains(p.Name) && p.Value.Type != JTokenType.Null)
                    device[p.Name] = p.Value.DeepClone();
        }

        /// <summary>The device as a CardDetails reply: no PIN in it.</summary>
        private static JObject View(JObject device, int errorId)
        {
            var view = (JObject)device.DeepClone();
            view["soPin"] = null;
            view["oldSoPin"] = null;
            view.Remove("initialSoPin");
            view["errorId"] = errorId;
            view["errorMessage"] = null;
            return view;
        }

        private static JObject CertificateInfo(JObject cert) =>
            new JObject(CertificateInfoMembers.Select(n => new JProperty(n, cert[n]?.DeepClone())));

        private static JObject Error(int errorId, string message) =>
            new JObject(new JProperty("errorId", errorId), new JProperty("errorMessage", message),
                new JProperty("errorType", "ERROR"));

        private static string CsrRefused(int errorId, string message) =>
            new JObject(new JProperty("csrSequenceNo", null), new JProperty("errorId", errorId),
                new JProperty("errorMessage", message), new JProperty("status", "REJECTED")).ToString(Formatting.None);

        private static string Str(JObject o, string name)
        {
            var t = o?[name];
            return t == null || t.Type == JTokenType.Null ? null : (string)t;
        }

        /// <summary>PKCS#1 v1.5 encryption of the UTF-8 bytes with an RSA XML public key, base64; null when the key is not one.</summary>
        private static string Encrypt(string text, string xmlPublicKey)
        {
            if (text == null)
                return null;
            try
            {
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(xmlPublicKey);
                    return Convert.ToBase64String(rsa.Encrypt(Encoding.UTF8.GetBytes(text), false));
                }
            }
            catch (Exception e) when (e is CryptographicException || e is System.Xml.XmlException || e is FormatException)
            {
                return null;
            }
        }

        /// <summary>A fresh SO PIN in the form of the factory one: digits, hex or base64 of the same length.</summary>
        private static string NewSoPinLike(string factory)
        {
            factory = factory ?? "";
            if (factory.Length > 0 && factory.All(char.IsDigit))
                return new string(RandomBytes(factory.Length).Select(b => (char)('0' + b % 10)).ToArray());
            if (factory.Length > 0 && factory.Length % 2 == 0 && factory.All(Uri.IsHexDigit))
                return Hex(RandomBytes(factory.Length / 2)).ToUpperInvariant();
            int length;
            try { length = Convert.FromBase64String(factory).Length; }
            catch (FormatException) { length = 0; }
            return Convert.ToBase64String(RandomBytes(length > 0 ? length : 24));
        }

        private static byte[] RandomBytes(int n)
        {
            var b = new byte[n];
            Rng.GetBytes(b);
            return b;
        }

        private static string Hex(byte[] bytes) => string.Concat(bytes.Select(b => b.ToString("x2")));
    }
}
