/*
 * A fixed-size, always-on-top WinForms dialog that signs one request with a smart card. Initialize
 * must succeed first: it turns the request text into payloads through the subclass hook and shows
 * them. On load the first inserted card with a certificate is shown. Sign checks the card, the PIN
 * and the native extension, then hashes and signs each payload in turn. The outcome is left in
 * ErrorCode, ResultMessage and SignedDataResult, and DialogResult is OK when signing ran, Abort on
 * a fatal card or extension error, and Cancel otherwise.
 */
namespace CydaNix
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;
    using System.Windows.Forms;
    using HSUtils;
    using NLog;
    using SmartCardSubsystem;

    /// <summary>
    /// The signature confirmation dialog: shows the content to sign and the smart card in use, takes the PIN and, on the
    /// user's confirmation, signs each payload with the card. Subclasses turn the request into payloads
    /// (<see cref="OnProcessSigningRequest"/>) and decide which cards are accepted (<see cref="OnCheckSmartCardIsSupported"/>).
    /// </summary>
    public class SignatureConfirmationUI : Form
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Card status codes for a wrong PIN and a blocked PIN, compared with what SignHash
        /// returns.
        /// </summary>
        private const int SCARD_W_WRONG_CHV = unchecked((int)0x8010006B);
        private const int SCARD_W_CHV_BLOCKED = unchecked((int)0x8010006C);

        /// <summary>
        /// Passed to OnProcessSigningRequest as it stands; this class itself never changes it from
        /// NOT_SET.
        /// </summary>
        protected SignatureAlgorithms _signingAlgorithm = SignatureAlgorithms.NOT_SET;
        protected byte[] _sourceContent;
        protected readonly string _registryKey;

        /// <summary>
        /// Filled only by Initialize; OnSign signs exactly these items, in this order.
        /// </summary>
        private List<SigningContentContainer> _dataToSign;
        /// <summary>
        /// Null until a card with a certificate is found; OnSign looks again if it is still null.
        /// </summary>
        private InsertedCard _card;

        private readonly TextBox contentTextBox = new TextBox { Name = "contentTextBox", Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Location = new Point(12, 60), Size = new Size(456, 150) };
        private readonly Label cardLabel = new Label { Name = "cardLabel", Location = new Point(12, 220), Size = new Size(456, 20) };
        private readonly TextBox pinTextBox = new TextBox { Name = "pinTextBox", UseSystemPasswordChar = true, Location = new Point(110, 246), Size = new Size(160, 22) };
        private readonly Label messageLabel = new Label { Name = "messageLabel", ForeColor = Color.DarkRed, Location = new Point(12, 276), Size = new Size(456, 40) };
        private readonly Button signButton = new Button { Name = "signButton", Text = "Sign", Location = new Point(292, 324), Size = new Size(84, 28) };
        /// <summary>
        /// Its Cancel result closes the dialog, and OnFormClosing records that as CANCELLED.
        /// </summary>
        private readonly Button cancelButton = new Button { Name = "cancelButton", Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(384, 324), Size = new Size(84, 28) };

        public string ResultMessage { get; private set; } = string.Empty;

        public SigUIErrors ErrorCode { get; private set; } = SigUIErrors.UNINITIALIZED;

        public SignedDataContainer SignedDataResult { get; private set; }

        /// <param name="registryKey">The application's registry key (under Software) its signing settings sit in.</param>
        public SignatureConfirmationUI(string registryKey)
        {
            _registryKey = registryKey;
            Text = "Signature Confirmation";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = MinimizeBox = false;
            TopMost = true;
            ClientSize = new Size(480, 364);
            Controls.Add(new PictureBox { Image = Properties.Resources.logo_235x183, SizeMode = PictureBoxSizeMode.Zoom, Location = new Point(12, 8), Size = new Size(60, 46) });
            Controls.Add(new Label { Text = "Please confirm that you wish to sign the following content:", Location = new Point(80, 20), Size = new Size(388, 30) });
            Controls.Add(new Label { Text = "Smart card PIN:", Location = new Point(12, 249), Size = new Size(96, 20) });
            Controls.AddRange(new Control[] { contentTextBox, cardLabel, pinTextBox, messageLabel, signButton, cancelButton });
            AcceptButton = signButton;
            CancelButton = cancelButton;
            // AcceptButton makes Enter in the PIN box press Sign as well.
            signButton.Click += (s, e) => OnSign();
        }

        /// <summary>Takes the signing request; false (with <see cref="ErrorCode"/> and <see cref="ResultMessage"/>) when it is not usable.</summary>
        public bool Initialize(string content, SigningContentType type)
        {
            try
            {
                // A null request is reported as INVALID_ARG through the same catch path as the
                // other failures.
                if (content == null || type == null)
                {
                    throw new SignatureConfirmationUIException("The signing request is invalid", SigUIErrors.INVALID_ARG);
                }

                _sourceContent = Encoding.UTF8.GetBytes(content);
                // Without an override the base hook throws UNSUPPORTED_CONTENT, so this base class
                // alone accepts no request.
                OnProcessSigningRequest(_sourceContent, _signingAlgorithm, type, out _dataToSign);
                if (_dataToSign == null || _dataToSign.Count == 0)
                {
                    throw new SignatureConfirmationUIException("There is no content to sign", SigUIErrors.REQUEST_DATA_INVALID);
                }

                // Each payload is listed as ID and content; Printable shows non-text payloads as
                // base64.
                contentTextBox.Text = string.Join(Environment.NewLine, _dataToSign.Select(d => d.ID + ": " + Printable(d.PayloadAsRawByteArray)));
                ErrorCode = SigUIErrors.SUCCESS;
                ResultMessage = string.Empty;
                return true;
            }
            catch (SignatureConfirmationUIException ex)
            {
                ErrorCode = ex.ErrorCode;
                ResultMessage = ex.Message;
            }
            catch (Exception ex)
            {
                ErrorCode = SigUIErrors.INTERNAL_ERR;
                ResultMessage = ex.Message;
            }

            Logger.Error("Signing request rejected: " + ResultMessage);
            return false;
        }

        protected virtual void OnProcessSigningRequest(byte[] sourceContent, SignatureAlgorithms signingAlgorithm, SigningContentType contentType, out List<SigningContentContainer> outDataToSign)
        {
            throw new SignatureConfirmationUIException("The signing content type is not supported", SigUIErrors.UNSUPPORTED_CONTENT);
        }

        protected virtual bool OnCheckSmartCardIsSupported(string readerName, string ATRString, ref string message)
        {
            return true;
        }

        protected SigUIErrors validateJSON(SigningRequestsContainer request)
        {
            return request == null ? SigUIErrors.REQUEST_DATA_INVALID : validateJSON(request.ContentContainers);
        }

        /// <summary>Every payload needs an ID of its own and content.</summary>
        protected SigUIErrors validateJSON(List<SigningContentContainer> items)
        {
            // Duplicate IDs fail too: items with IDs "a" and "a" give one distinct ID against a
            // count of two, so the result is REQUEST_DATA_INVALID.
            if (items == null || items.Count == 0 || items.Any(i => i == null || string.IsNullOrWhiteSpace(i.ID) || i.PayloadAsRawByteArray == null || i.PayloadAsRawByteArray.Length == 0)
                || items.Select(i => i.ID).Distinct().Count() != items.Count)
            {
                return SigUIErrors.REQUEST_DATA_INVALID;
            }
            return SigUIErrors.SUCCESS;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            FindCard();
            ActiveControl = pinTextBox;
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Finish sets OK or Abort before closing, so those outcomes keep their codes; every
            // other close, such as Cancel, Escape or the title-bar button, is recorded as
            // CANCELLED.
            if (DialogResult != DialogResult.OK && DialogResult != DialogResult.Abort)
            {
                DialogResult = DialogResult.Cancel;
                ErrorCode = SigUIErrors.CANCELLED;
                ResultMessage = SigUIErrors.CANCELLED.ToStringValue();
            }
            base.OnFormClosing(e);
        }

        private void FindCard()
        {
            // Cards without a certificate are skipped, and when several qualify only the first is
            // used.
            _card = InsertedCards.List().FirstOrDefault(c => c.Certificate != null);
            if (_card == null)
            {
                cardLabel.Text = string.Empty;
                messageLabel.Text = "Insert a smart card with a signing certificate, then press Sign.";
                return;
            }

            cardLabel.Text = "Card in " + _card.ReaderName + ": " + _card.Certificate.GetNameInfo(System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, false);
            string message = string.Empty;
            // At load the subclass verdict is ignored and only its message is shown; a refusal
            // takes effect when Sign is pressed.
            OnCheckSmartCardIsSupported(_card.ReaderName, HSUtils.ConversionUtilities.ByteArrayToHexString(_card.ATR, " "), ref message);
            messageLabel.Text = message;
        }

        private void OnSign()
        {
            if (_card == null)
            {
                FindCard();
                // With still no card the dialog stays open and the prompt set by FindCard remains.
                if (_card == null) return;
            }

            string message = string.Empty;
            if (!OnCheckSmartCardIsSupported(_card.ReaderName, HSUtils.ConversionUtilities.ByteArrayToHexString(_card.ATR, " "), ref message))
            {
                Finish(SigUIErrors.SMARTCARD_UNSUPPORTED, message, DialogResult.Abort);
                return;
            }

            if (pinTextBox.Text.Length == 0)
            {
                messageLabel.Text = "Enter the smart card PIN.";
                return;
            }

            int init = CPPSCardCryptoAPIContract.InitializePIVExtension();
            // ALREADY_INITIALIZED counts as success, so pressing Sign again after a wrong PIN
            // still proceeds.
            if (init != 0 && init != CPPSCardCryptoAPIContract.ALREADY_INITIALIZED)
            {
                Finish(SigUIErrors.INTERNAL_ERR, $"The smart card signing extension failed to start. Error Code: 0x{init:X8}", DialogResult.Abort);
                return;
            }

            var api = new SCardCryptoAPI();
            var results = new List<SignedDataResult>();
            foreach (SigningContentContainer item in _dataToSign)
            {
                // Any algorithm other than SHA-256 is hashed and named as SHA1.
                bool sha256 = item.Algorithm == SignatureAlgorithms.RSASSA_PKCS1_v1_5_SHA_256;
                using HashAlgorithm hashAlgorithm = item.CreateHash ? (sha256 ? SHA256.Create() : SHA1.Create()) : null;
                // When CreateHash is false the payload is taken to be a digest already and is
                // signed as it is.
                byte[] digest = item.CreateHash ? hashAlgorithm.ComputeHash(item.PayloadAsRawByteArray) : item.PayloadAsRawByteArray;
                int result = api.SignHash(_card.ReaderName, _card.KeyContainer, pinTextBox.Text, digest, sha256 ? "SHA256" : "SHA1", out byte[] signature);
                // A wrong PIN keeps the dialog open and drops this pass's results, so the next
                // press signs every item again from the first.
                if (result == SCARD_W_WRONG_CHV)
                {
                    pinTextBox.Clear();
                    messageLabel.Text = SigUIErrors.PIN_INVALID.ToStringValue() + ".";
                    return;
                }
                if (result == SCARD_W_CHV_BLOCKED)
                {
                    Finish(SigUIErrors.CARD_BLOCKED, SigUIErrors.CARD_BLOCKED.ToStringValue(), DialogResult.Abort);
                    return;
                }

                // Any other nonzero code marks only this item as failed with no signature, and the
                // loop goes on.
                results.Add(result == 0
                    ? new SignedDataResult(SigUIErrors.SUCCESS, string.Empty, item, digest, signature)
                    : new SignedDataResult(SigUIErrors.SIGNING_FAILED, $"{SigUIErrors.SIGNING_FAILED.ToStringValue()}. Error Code: 0x{result:X8}", item, digest, null));
            }

            SignedDataResult = new SignedDataContainer(results, _card.Certificate);
            // With three items and one failure the code is INTERNAL_SIGNATURE_PROCESSING_ERROR,
            // yet DialogResult is still OK, so callers read the per-item results.
            bool allSigned = results.All(r => r.ErrorCode == SigUIErrors.SUCCESS);
            Finish(allSigned ? SigUIErrors.SUCCESS : SigUIErrors.INTERNAL_SIGNATURE_PROCESSING_ERROR,
                (allSigned ? SigUIErrors.SUCCESS : SigUIErrors.INTERNAL_SIGNATURE_PROCESSING_ERROR).ToStringValue(), DialogResult.OK);
        }

        private void Finish(SigUIErrors code, string message, DialogResult result)
        {
            ErrorCode = code;
            ResultMessage = message;
            Logger.Info($"Signing finished: {code} {message}");
            // On a modal dialog, setting DialogResult already ends it; Close then runs
            // OnFormClosing, which keeps this result.
            DialogResult = result;
            Close();
        }

        private static string Printable(byte[] data)
        {
            string text = Encoding.UTF8.GetString(data);
            // Tabs and newlines are control characters but count as whitespace, so they pass; a
            // replacement character means invalid UTF-8, and then base64 is shown.
            return text.All(c => !char.IsControl(c) || char.IsWhiteSpace(c)) && !text.Contains('\uFFFD') ? text : Convert.ToBase64String(data);
        }
    }
}
