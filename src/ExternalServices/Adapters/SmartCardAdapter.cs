/*
 * Wraps one AgnosticSmartCard given at construction and turns each CommonReturnCode into a
 * Response or DataResponse through Result. Result logs failures, puts the code name in
 * ErrorMessage, and maps PIN_BLOCKED and PIN_INCORRECT to CARD_LOCKED and PASSCODE_WRONG. Reads of
 * card facts (hardware details, serial, auth certificate, blankness) call Initialize first and
 * read CardInfo only after it succeeds. PIN, key and container operations go straight to the card.
 * PIV-only operations answer NOT_SUPPORTED for other cards without calling the card.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using ExternalServices.Model.Certificates;
using ExternalServices.Model.Constants;
using ExternalServices.Model.Device;
using ExternalServices.Model.Responses;
using ExternalServices.Model.Types;
using HSSmartCardAPI;
using HSUtils;
using NLog;

namespace ExternalServices.Adapters
{
    /// <summary>   The card I/O of one card, over the vendor's agnostic smart card. </summary>
    public class SmartCardAdapter : ISmartCardAdapter
    {
        protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// The adapter's only state: every method acts on this card and caches nothing itself.
        /// </summary>
        private readonly AgnosticSmartCard _card;

        public SmartCardAdapter(AgnosticSmartCard card)
        {
            _card = card;
        }

        /// <summary>
        /// Reads CardInfo as last loaded, without calling Initialize, so it is false while CardInfo
        /// is null. The comparison ignores case, so "piv" counts.
        /// </summary>
        private bool IsPiv => string.Equals(_card.CardInfo?.CardType, CardType.PIV.ToString(), StringComparison.OrdinalIgnoreCase);

        public CardHardwareDetails GetCardHardwareDetails()
        {
            if (_card.Initialize() != CommonReturnCode.SUCCESS)
            {
                // A failed Initialize gives null rather than a response, so callers must check for
                // null.
                return null;
            }

            SmartCardInfo info = _card.CardInfo;
            var applets = new List<AppletType>();
            foreach (string applet in info.Applets ?? new List<string>())
            {
                // Applet names are parsed ignoring case, and names that match no AppletType are
                // dropped without a log.
                if (Enum.TryParse(applet, true, out AppletType appletType))
                {
                    applets.Add(appletType);
                }
            }

            return new CardHardwareDetails
            {
                Type = Enum.TryParse(info.CardType, true, out CardType type) ? type : CardType.Unknown,
                ATR = info.Atr,
                CardType = info.CardTypeName,
                Factory_user_pin = info.FactoryUserPin,
                Applets = applets
            };
        }

        public DataResponse<string> GetSerialNumber()
        {
            var rc = _card.Initialize();
            return Result(rc, nameof(GetSerialNumber), rc == CommonReturnCode.SUCCESS ? _card.CardInfo.SerialNumber : null);
        }

        public DataResponse<AuthCertData> GetAuthCertificate(string distinguishedName)
        {
            var rc = _card.Initialize();
            if (rc != CommonReturnCode.SUCCESS)
            {
                return Result<AuthCertData>(rc, nameof(GetAuthCertificate), null);
            }

            // The wanted DN becomes a case-insensitive set of trimmed comma-separated parts, so
            // part order does not matter.
            var wanted = SplitDn(distinguishedName);
            X509Certificate2 found = null;
            // Only AUTHCA containers are considered; a container whose certificate cannot be read
            // is skipped.
            foreach (var container in _card.CardInfo.Containers.Where(c => c.CertificateType == ConstantStrings.AUTHCA))
            {
                if (_card.ReadCertificate(container, out byte[] der) != CommonReturnCode.SUCCESS)
                {
                    continue;
                }

                var cert = new X509Certificate2(der);
                var subject = SplitDn(cert.Subject);
                // A certificate matches when its subject contains every wanted part, extra parts
                // allowed. For example, "CN=A, O=B" matches "CN=A, OU=X, O=B", and an empty DN
                // matches any certificate. Among matches the latest NotBefore wins, and on a tie
                // the first one found is kept.
                if (wanted.All(subject.Contains) && (found == null || cert.NotBefore > found.NotBefore))
                {
                    // The certificate being replaced is disposed, so at most one certificate is
                    // held at a time.
                    found?.Dispose();
                    found = cert;
                }
                else
                {
                    cert.Dispose();
                }
            }

            if (found == null)
            {
                Logger.Info($"No authentication certificate matching {distinguishedName} on the card.");
                // NOT_FOUND covers both no matching certificate and no readable one.
                return Result<AuthCertData>(CommonReturnCode.NOT_FOUND, nameof(GetAuthCertificate), null);
            }

            // The certificate is disposed once its Subject and RawData have been placed in the
            // result.
            using (found)
            {
                return Result(rc, nameof(GetAuthCertificate), new AuthCertData { Dn = found.Subject, CertificateBytes = found.RawData });
            }
        }

        public DataResponse<int> ValidateUserPin(string userPin)
        {
            var rc = _card.VerifyUserPin(userPin, out int triesLeft);
            // triesLeft is returned as Data whatever rc is.
            return Result(rc, nameof(ValidateUserPin), triesLeft);
        }

        public Response ChangeAdminPin(string oldAdminPin, string newAdminPin)
        {
            return Result(_card.ChangeAdminPin(oldAdminPin, newAdminPin), nameof(ChangeAdminPin));
        }

        public Response ChangeUserPin(string oldUserPin, string newUserPin)
        {
            return Result(_card.ChangeUserPin(oldUserPin, newUserPin), nameof(ChangeUserPin));
        }

        public Response UnblockUserPin(string adminPin, string userPin)
        {
            return Result(_card.UnblockUserPin(adminPin, userPin), nameof(UnblockUserPin));
        }

        public DataResponse<string> CreateKeyPairAndCsr(string keyContainerName, string userPin, string certificateType, uint keySize, string cdn, bool renewal)
        {
            Logger.Info(string.Format(LoggerMessages.INFO_CREATE_KEY_PAIR, certificateType, cdn, keyContainerName));
            var rc = _card.GenerateKeyPairAndCsr(userPin, keyContainerName, (int)keySize, cdn, out string csr);
            Logger.Info(string.Format(LoggerMessages.INFO_CREATE_KEY_PAIR_DONE, rc == CommonReturnCode.SUCCESS));
            return Result(rc, nameof(CreateKeyPairAndCsr), csr);
        }

        public Response ImportCertificate(string certificate, string keyContainerName, string userPin, string certificateType, bool renewal)
        {
            byte[] der;
            try
            {
                der = Convert.FromBase64String(certificate);
            }
            catch (FormatException)
            {
                // A certificate that is not valid base64 fails as INVALID_PARAMETER without
                // calling the card.
                return Result(CommonReturnCode.INVALID_PARAMETER, nameof(ImportCertificate));
            }

            var rc = _card.ImportCertificate(userPin, keyContainerName, der, certificateType);
            Logger.Info(string.Format(LoggerMessages.INFO_WRITING_CERTIFICATE_DONE, keyContainerName, rc));
            return Result(rc, nameof(ImportCertificate));
        }

        public Response DeleteAllKeyContainersFromCurrentApplet(string userPin)
        {
            // FormatCard makes the same call with true; that flag is the only difference between
            // the two methods.
            return Result(_card.DeleteAllKeyContainers(userPin, false), nameof(DeleteAllKeyContainersFromCurrentApplet));
        }

        public Response DeleteByKeyContainerName(string userPin, string keyContainerName)
        {
            return Result(_card.DeleteKeyContainer(userPin, keyContainerName), nameof(DeleteByKeyContainerName));
        }

        public DataResponse<bool> IsCardBlank()
        {
            var rc = _card.Initialize();
            // Blank means no containers at all. A failed Initialize gives IsSuccess false and Data
            // false.
            return Result(rc, nameof(IsCardBlank), rc == CommonReturnCode.SUCCESS && _card.CardInfo.Containers.Count == 0);
        }

        public DataResponse<bool> IsCardContentValid()
        {
            var rc = _card.FindDamagedContainers(out List<string> damaged);
            // Content is valid only when the search succeeds and finds no damaged containers.
            return Result(rc, nameof(IsCardContentValid), rc == CommonReturnCode.SUCCESS && damaged.Count == 0);
        }

        public Response LockSmartcard()
        {
            return Result(_card.Lock(), nameof(LockSmartcard));
        }

        public Response SetActiveApplet(AppletType appletType)
        {
            // The applet is passed to the card by its enum name.
            return Result(_card.SelectApplet(appletType.ToString()), nameof(SetActiveApplet));
        }

        public Response FormatCard(string userPin)
        {
            return Result(_card.DeleteAllKeyContainers(userPin, true), nameof(FormatCard));
        }

        /// <summary>The simulated card keeps no cache: the PIN is checked and nothing is left to remove.</summary>
        public Response ClearCache(string userPin)
        {
            return Result(_card.VerifyUserPin(userPin, out _), nameof(ClearCache));
        }

        /// <summary>Removes the containers whose key is missing or does not match their certificate.</summary>
        public Response HealCard(string userPin)
        {
            var rc = _card.FindDamagedContainers(out List<string> damaged);
            foreach (string container in damaged)
            {
                // Deletion stops at the first failure and reports that code, skipping the
                // remaining containers. With nothing damaged, the search's own code is reported.
                if (rc == CommonReturnCode.SUCCESS)
                {
                    rc = _card.DeleteKeyContainer(userPin, container);
                }
            }

            return Result(rc, nameof(HealCard));
        }

        public DataResponse<byte[]> GetPivCardContext()
        {
            if (!IsPiv)
            {
                return Result<byte[]>(CommonReturnCode.NOT_SUPPORTED, nameof(GetPivCardContext), null);
            }

            var rc = _card.GetCardContext(out byte[] context);
            return Result(rc, nameof(GetPivCardContext), context);
        }

        public Response UnblockPivUserPin(byte[] adminPin, byte[] newUserPin)
        {
            // Null PIN arrays also answer NOT_SUPPORTED, not INVALID_PARAMETER.
            if (!IsPiv || adminPin == null || newUserPin == null)
            {
                return Result(CommonReturnCode.NOT_SUPPORTED, nameof(UnblockPivUserPin));
            }

            // The admin PIN goes to the card as base64 of its bytes, the new user PIN as ASCII
            // text; for example, bytes 0x31 0x32 become "12".
            return Result(_card.UnblockUserPin(Convert.ToBase64String(adminPin), Encoding.ASCII.GetString(newUserPin)), nameof(UnblockPivUserPin));
        }

        public Response ChangePivAdminPin(byte[] oldAdminPin, byte[] newAdminPin)
        {
            if (!IsPiv || oldAdminPin == null || newAdminPin == null)
            {
                return Result(CommonReturnCode.NOT_SUPPORTED, nameof(ChangePivAdminPin));
            }

            // Both admin PINs go to the card as base64 of their bytes, matching how
            // UnblockPivUserPin sends the admin PIN.
            return Result(_card.ChangeAdminPin(Convert.ToBase64String(oldAdminPin), Convert.ToBase64String(newAdminPin)), nameof(ChangePivAdminPin));
        }

        /// <summary>The simulated PIV card keeps its reserved content in one place: the PIN is checked.</summary>
        public Response MovePivReservedContent(string userPin)
        {
            if (!IsPiv)
            {
                return Result(CommonReturnCode.NOT_SUPPORTED, nameof(MovePivReservedContent));
            }

            return Result(_card.VerifyUserPin(userPin, out _), nameof(MovePivReservedContent));
        }

        private static HashSet<string> SplitDn(string dn)
        {
            // A null or empty DN gives an empty set, and empty parts such as those from
            // "CN=A,,O=B" are dropped.
            return new HashSet<string>((dn ?? string.Empty).Split(',').Select(p => p.Trim()).Where(p => p.Length > 0),
                StringComparer.OrdinalIgnoreCase);
        }

        private static Response Result(CommonReturnCode rc, string operation)
        {
            // Operations without data get a DataResponse<object> with null data, returned as a
            // plain Response.
            return Result<object>(rc, operation, null);
        }

        private static DataResponse<T> Result<T>(CommonReturnCode rc, string operation, T data)
        {
            var response = new DataResponse<T> { IsSuccess = rc == CommonReturnCode.SUCCESS, Data = data };
            if (!response.IsSuccess)
            {
                Logger.Info($"{operation} failed.  Return code is: {rc}");
                response.ErrorMessage = rc.ToString();
                // Only these two codes set ErrorCode; any other failure leaves it at its default.
                if (rc == CommonReturnCode.PIN_BLOCKED)
                {
                    response.ErrorCode = NewConstants.CARD_LOCKED;
                }
                else if (rc == CommonReturnCode.PIN_INCORRECT)
                {
                    response.ErrorCode = NewConstants.PASSCODE_WRONG;
                }
            }

            return response;
        }
    }
}
