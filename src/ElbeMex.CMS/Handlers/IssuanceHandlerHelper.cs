/*
 * Drives smart-card issuance and repair against a CMS back end. It registers the blank card,
 * resets its admin and user PINs, generates and submits CSRs on each applet, then writes the
 * returned certificates and records them with the card's final status. RunIssuance runs
 * InitializeIssuance, formats the card, loops the applets through GenerateAndWriteCerts and ends
 * in FinalizeIssuance. RunIssuanceForRepair skips the first two of those steps. The card service,
 * callback wrapper and layout arrive through setters and must be set before either entry point
 * runs, and request data is read from the shared CentralData.Request. Most failed steps throw
 * CmsProcessException, which carries the stage and message shown to the client.
 */
using NLog;
using ElbeMex.CMS.RequestValidation;
using ElbeMex.CMS.ServiceProvider;
using ElbeMex.CMS.ServiceProviderValidation;
using ExternalServices.CardServices;
using ExternalServices.CMS;
using ExternalServices.Model;
using ExternalServices.Model.CmsData;
using ExternalServices.Model.Constants;
using ExternalServices.Model.Exceptions;
using ExternalServices.Model.Responses;
using ExternalServices.Model.Types;
using ExternalServices.Utility;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using CrossCutter;
using ElbeMex.CMS.Utility;
using ExternalServices.Model.Certificates;
using ExternalServices.Model.Device;
using CentralData;
using System.Security.Cryptography;
using System.Text;

namespace ElbeMex.CMS.Handlers
{
    /// <summary>
    /// State gathered during a run is kept in instance fields and read by FinalizeIssuance: the
    /// certificates, the repair flag and the print flag.
    /// </summary>
    public class IssuanceHandlerHelper : IIssuanceHandlerHelper
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private string _cardLayout;
        /// <summary>
        /// Holds the card being issued; its Card object carries the serial number, ATR, type,
        /// applets and the SO PINs installed during initialization.
        /// </summary>
        private CardService _blankCardService;
        private ICallbackWrapper _callbackWrapper;
        private readonly ICryptUtility _cryptUtility;
        /// <summary>
        /// Only SetupBackEndCmsData tolerates a null service; every other method uses it directly.
        /// </summary>
        protected ICmsService _cmsService;
        /// <summary>
        /// Set by RunIssuance and read in FinalizeIssuance to mark the card as printed.
        /// </summary>
        private bool _issueAndPrint;
        /// <summary>
        /// Gathers certificates across every applet's GenerateAndWriteCerts pass; FinalizeIssuance
        /// walks this list to record collection status and find the expiry.
        /// </summary>
        private List<Certificate> _allCertificates = new List<Certificate>();
        /// <summary>
        /// Set only by RunIssuanceForRepair; it makes finalization record a repaired status instead
        /// of an issued one.
        /// </summary>
        private bool _repair;

        public IssuanceHandlerHelper(ICmsService cmsService, ICryptUtility cryptUtility)
        {
            _cmsService = cmsService;
            _cryptUtility = cryptUtility;
        }

        public void SetupBackEndCmsData(BackEndOpType backEndOpType)
        {
            if (_cmsService != null)
            {
                _cmsService.SetupCmsData(backEndOpType);
            }
        }

        public CardService BlankCardService
        {
            set { _blankCardService = value; }
        }

        public ICallbackWrapper CallbackWrapper
        {
            set
            {
                _callbackWrapper = value;
            }
        }

        public string CardLayout
        {
            set { _cardLayout = value; }
        }

        /// <summary>
        /// Registration and the PIN reset come before FormatCard, which receives the request's user
        /// PIN. Each applet is then made active before GenerateAndWriteCerts runs for it.
        /// </summary>
        public void RunIssuance(bool issueAndPrint)
        {
            _issueAndPrint = issueAndPrint;
            InitializeIssuance();

            Logger.Info("\n***********************Issuance - Generating Keys Stage Start *********************** \n");
            var cmsStatus = new CmsProcessStatus(ConstantStrings.GENERATING_KEYS, StatusType.INPROGRESS, ConstantStrings.INF1004_MESSAGE);
            _callbackWrapper.ClientUpdate(cmsStatus);

            var res = _blankCardService.FormatCard(CentralData.CentralData.Request.UserPin);
            // A null response counts as failure: res?.IsSuccess becomes null, negating null stays
            // null, and ?? true turns that into true, so the throw runs. A response with IsSuccess
            // false also throws.
            if (!res?.IsSuccess ?? true)
            {
                Logger.Info("FormatCard method call failed");
                throw new CmsProcessException(new
                    CmsProcessStatus(ConstantStrings.GENERATING_KEYS, StatusType.FAIL, ConstantStrings.ERR5022_MESSAGE));
            }

            foreach (AppletType appletType in _blankCardService.Card.Applets)
            {
                res = _blankCardService.SetActiveApplet(appletType);
                if (!res?.IsSuccess ?? true)
                {
                    Logger.Info("Failed to switch applets.");
                    throw new CmsProcessException(new
                        CmsProcessStatus(ConstantStrings.GENERATING_KEYS, StatusType.FAIL, ConstantStrings.ERR5022_MESSAGE));
                }

                GenerateAndWriteCerts(appletType);
            }


            Logger.Info("\n***********************Issuance - Finalizing Stage Start *********************** \n");
            FinalizeIssuance();
        }

        /// <summary>
        /// Repair goes straight to certificate generation with no registration, PIN reset or
        /// format. Setting _repair makes finalization record a repaired status.
        /// </summary>
        public void RunIssuanceForRepair()
        {
            _repair = true;

            Logger.Info("\n***********************Repair - Generating Keys Stage Start *********************** \n");
            var cmsStatus = new CmsProcessStatus(ConstantStrings.GENERATING_KEYS, StatusType.INPROGRESS, ConstantStrings.INF1004_MESSAGE);
            _callbackWrapper.ClientUpdate(cmsStatus);

            foreach (AppletType appletType in _blankCardService.Card.Applets)
            {
                var res = _blankCardService.SetActiveApplet(appletType);
                if (!res?.IsSuccess ?? true)
                {
                    Logger.Info("Failed to switch applets.");
                    throw new CmsProcessException(new
                        CmsProcessStatus(ConstantStrings.GENERATING_KEYS, StatusType.FAIL, ConstantStrings.ERR5022_MESSAGE));
                }

                GenerateAndWriteCerts(appletType);
            }


            Logger.Info("\n***********************Repair - Finalizing Stage Start *********************** \n");
            FinalizeIssuance();
        }

        /// <summary>
        /// Registers the blank card with the back end, installs the SO PINs it returns and sets the
        /// requested user PIN. It then assigns the card to the subject and confirms the stored
        /// record before writing the subject UUID into it. keyInfo is used as a pair: element 0 is
        /// sent as PublicKey, and element 1 decrypts the PINs that come back.
        /// </summary>
        private void InitializeIssuance()
        {
            var keyInfo = _cryptUtility.GenerateKeyInfo();

            // The record starts with the zero UUID and unassigned status; the read-back later in
            // this method requires the zero UUID to still be there.
            CardDetails cardDetails = new CardDetails()
            {
                Uuid = ConstantStrings.STRING_ZERO,
                IssuanceReason = ConstantStrings.ISSUANCEREASON,
                StatusId = Constants.SMART_CARD_UN_ASSIGNED,

				//Card Information
				SerialNumber = _blankCardService.Card.SerialNumber,
                AtrResponse = _blankCardService.Card.ATR,
                CardLayout = this._cardLayout,
                CardProfileId = Constants.CARD_PROFILE_ID,
                IssuanceMethodId = Constants.ISSUANCE_METHOD_ID,
                IssuanceTypeId = CentralData.CentralData.Request.IssuanceType,

                //Crypto information
                PublicKey = keyInfo[0],
                SmartCardType = _blankCardService.Card.cardType,
                CardContext = _blankCardService.Card.Context,
            };

            Logger.Debug("Calling SaveSmartCardDevice");

            DataResponse<CardDetails> cardDetailsResponse = _cmsService.SaveSmartCardDevice(cardDetails);
            if (!cardDetailsResponse?.IsSuccess ?? true)
            {
                Logger.Info("SaveSmartCardDevice method call failed");
                throw new CmsProcessException(new
                    CmsProcessStatus(ConstantStrings.INITIATING_SMARTCARD, StatusType.FAIL, ConstantStrings.ERR5022_MESSAGE));
            }

            // A call that reports success can still carry no data or a nonzero ErrorId, so both
            // cases are checked separately.
            if (cardDetailsResponse.Data == null)
            {
                Logger.Info("SaveSmartCardDevice method call didn't return any data");
                throw new CmsProcessException(new
                    CmsProcessStatus(ConstantStrings.INITIATING_SMARTCARD, StatusType.FAIL, ConstantStrings.ERR5022_MESSAGE));
            }

            if (cardDetailsResponse.Data.ErrorId != 0)
            {
                string errorMessage = string.Empty;

                // For a card tied to another user, the placeholder in ERR5006 is replaced with
                // that user's UUID so the client learns who holds the card. Any other error id
                // maps to the generic ERR5022.
                if (cardDetailsResponse.Data.Uuid != null && cardDetailsResponse.Data.ErrorId == Constants.SMART_CARD_ASSOCIATED_WITH_ANOTHER_USER)
                {
                    errorMessage = ConstantStrings.ERR5006_MESSAGE.Replace(ConstantStrings.INSERTED_CARD_IS_NOT_BLANK_PARAMETER, cardDetailsResponse.Data.Uuid);
                }
                else
                {
                    errorMessage = ConstantStrings.ERR5022_MESSAGE;
                }

                Logger.Info("SaveSmartCardDevice error: error message is: " + errorMessage);
                throw new CmsProcessException(new
                    CmsProcessStatus(ConstantStrings.INITIATING_SMARTCARD, StatusType.FAIL, errorMessage));
            }

            Logger.Info("SaveSmartCardDevice back end method success");

            // SO PIN value from the database comes back encrypted and needs to be decrypted
            var decryptedOldSoPin = _cryptUtility.Decrypt(cardDetailsResponse.Data.OldSoPin, keyInfo[1]);
            var decryptedSoPin = _cryptUtility.Decrypt(cardDetailsResponse.Data.SoPin, keyInfo[1]);

            // When no old SO PIN is stored, InitialSoPin serves as the card's current admin PIN
            // and is taken as is, without decryption.
            if (decryptedOldSoPin == null)
            {
                Logger.Info("oldSoPin is null, so setting data in initial SO Pin into oldSoPin");
                _blankCardService.Card.OldSoPin = cardDetailsResponse.Data.InitialSoPin;
            }
            else
            {
                _blankCardService.Card.OldSoPin = decryptedOldSoPin;
            }

            //set the new soPin every time
            _blankCardService.Card.SoPin = decryptedSoPin;

            //card details
            CardDetails cardDetailsRequest = cardDetailsResponse.Data;

            Logger.Info("About to set admin pin");
            //set new admin pin on the smart card.
            var status = new CmsProcessStatus(ConstantStrings.INITIATING_SMARTCARD, StatusType.SUCCESS, ConstantStrings.INF1015_MESSAGE);
            _callbackWrapper.ClientUpdate(status);

            Response res = null;
            // PIV cards take raw bytes, so the Base64 PIN strings are decoded first; other card
            // types receive the strings directly.
            if (_blankCardService.Card.Type == CardType.PIV)
            {
                byte[] oldSoPin = Convert.FromBase64String(_blankCardService.Card.OldSoPin);
                byte[] soPin = Convert.FromBase64String(_blankCardService.Card.SoPin);
                res = _blankCardService.ChangePivAdminPin(oldSoPin, soPin);
            }
            else
            {
                res = _blankCardService.ChangeAdminPin(_blankCardService.Card.OldSoPin, _blankCardService.Card.SoPin);
            }

            if (!res?.IsSuccess ?? true)
            {
                Logger.Info("Failed to set admin pin.");
                // PublicKey and SoPin are blanked in the record through UpdateSmartCardDeviceTwo
                // before failing. That update's result is not checked, so the same error is thrown
                // either way.
                cardDetailsRequest.PublicKey = null;
                cardDetailsRequest.SoPin = null;
                _cmsService.UpdateSmartCardDeviceTwo(cardDetailsRequest);
                throw new CmsProcessException(new CmsProcessStatus(ConstantStrings.INITIATING_SMARTCARD, StatusType.FAIL, ConstantStrings.ERR5018_MESSAGE));
            }

            Logger.Debug("Admin pin set successfully");
            var cardInitialiseStatus = new CmsProcessStatus(ConstantStrings.INITIATING_SMARTCARD, StatusType.SUCCESS, ConstantStrings.INF1002_MESSAGE);
            _callbackWrapper.ClientUpdate(cardInitialiseStatus);

            Logger.Info("Setting subject card user pin");
            var setUserPinInitiationStatus = new CmsProcessStatus(ConstantStrings.INITIATING_SMARTCARD, StatusType.INPROGRESS, ConstantStrings.INF1016_MESSAGE);
            _callbackWrapper.ClientUpdate(setUserPinInitiationStatus);

            res = null;
            if (_blankCardService.Card.Type == CardType.PIV)
            {
                //No need to set user role as it is already set in secure state.
                byte[] soPin = Convert.FromBase64String(_blankCardService.Card.SoPin);
                // The PIV user PIN is the ASCII bytes of the request PIN, while the SO PIN is
                // Base64-decoded.
                byte[] userPin = Encoding.ASCII.GetBytes(CentralData.CentralData.Request.UserPin);
                res = _blankCardService.UnblockPivUserPin(soPin, userPin);
            }
            else
            {
                res = _blankCardService.UnblockUserPin(_blankCardService.Card.SoPin, CentralData.CentralData.Request.UserPin);
            }

            if (!res?.IsSuccess ?? true)
            {
                Logger.Info("UnblockUserPin method call failed");
                throw new CmsProcessException(new CmsProcessStatus(ConstantStrings.INITIATING_SMARTCARD, StatusType.FAIL, ConstantStrings.ERR5019_MESSAGE));
            }
            else
            {
                Logger.Info("Subject card user pin set successfully");
            }

            var smartcardInitialisedStatus = new CmsProcessStatus(ConstantStrings.INITIATING_SMARTCARD, StatusType.INPROGRESS, ConstantStrings.INF1003_MESSAGE);
            _callbackWrapper.ClientUpdate(smartcardInitialisedStatus);

            Logger.Info("Assigning Smartcard to user : " + CentralData.CentralData.Request.SubjectUuid);
            // The record returned by the first save is reused, so the second save sends the same
            // fields with only StatusId changed to assigned.
            cardDetailsRequest.StatusId = Constants.SMART_CARD_ASSIGNED;

            DataResponse<CardDetails> response = _cmsService.SaveSmartCardDevice(cardDetailsRequest);
            if (!response?.IsSuccess ?? true)
            {
                Logger.Info("SaveSmartCardDevice method call failed");
                throw new CmsProcessException(new
                    CmsProcessStatus(ConstantStrings.INITIATING_SMARTCARD, StatusType.FAIL, ConstantStrings.UNABLE_TO_ASSIGN_USER_TO_SMARTCARD));
            }

            var smartCardDetails = response.Data;
            // A zero SmartCardDevicesId is treated as a failed assignment even when the call
            // reports success.
            if (smartCardDetails == null || smartCardDetails.SmartCardDevicesId == 0)
            {
                Logger.Info("Unable to assign user to Smartcard");
                throw new CmsProcessException(new
                    CmsProcessStatus(ConstantStrings.INITIATING_SMARTCARD, StatusType.FAIL, ConstantStrings.UNABLE_TO_ASSIGN_USER_TO_SMARTCARD));
            }

            Logger.Info("Smartcard assigned to user : " + CentralData.CentralData.Request.SubjectUuid);

            // Reads the record back by serial number and ATR to confirm its UUID before it is
            // overwritten.
            response = _cmsService.GetSmartCardDevice(null, _blankCardService.Card.SerialNumber, _blankCardService.Card.ATR, true, null);

            if (!response?.IsSuccess ?? true)
            {
                Logger.Info("Failed to get blank card details out of the database.");
                throw new CmsProcessException(new CmsProcessStatus(ConstantStrings.INITIATING_SMARTCARD, StatusType.FAIL, ConstantStrings.ERR5022_MESSAGE));
            }

            // Issuance continues only when the record still holds the zero UUID set at
            // registration. If the subject's own UUID is already there the step fails with
            // ERR5022; any other UUID fails with ERR5001.
            if (response.Data.Uuid == ConstantStrings.STRING_ZERO)
            {
                Logger.Info("All data retreived successfully for the blank card.");
            }
            else if (response.Data.Uuid == CentralData.CentralData.Request.SubjectUuid)
            {
                Logger.Info("UUID is already in the database for the blank card for this issuance, and it shouldn't be.");
                throw new CmsProcessException(new CmsProcessStatus(ConstantStrings.INITIATING_SMARTCARD, StatusType.FAIL, ConstantStrings.ERR5022_MESSAGE));
            }
            else
            {
                Logger.Info("UUID in the database for the blank card doesn't match the subject UUID for this issuance.");
                throw new CmsProcessException(new CmsProcessStatus(ConstantStrings.INITIATING_SMARTCARD, StatusType.FAIL, ConstantStrings.ERR5001_MESSAGE));
            }

            // The fetched record is kept on the card and then given the subject UUID, with SoPin
            // cleared, before UpdateSmartCardDeviceOne stores it.
            _blankCardService.Card.CardDetails = response.Data;

            cardDetailsRequest = response.Data;
            cardDetailsRequest.SoPin = null;
            cardDetailsRequest.Uuid = CentralData.CentralData.Request.SubjectUuid;

            //Update the Smart Card Devices Table with Subject UUID
            Response smartCardUpdateResponse = _cmsService.UpdateSmartCardDeviceOne(cardDetailsRequest);
            if (!smartCardUpdateResponse?.IsSuccess  ?? true)
            {
                Logger.Info("Failed to update UUID for blank card in the database.");
                throw new CmsProcessException(new CmsProcessStatus(ConstantStrings.INITIATING_SMARTCARD, StatusType.FAIL, ConstantStrings.ERR5022_MESSAGE));
            }

            Logger.Info("Issuance initialization complete.");
        }

        /// <summary>
        /// Works on one applet in three passes. First, one CSR is generated on the card and
        /// submitted for each type in Card.CertificateTypes. Next, a certificate is retrieved for
        /// each submitted CSR, and finally each certificate is written to the card. With two
        /// certificate types this gives two certificates per applet, so a card with two applets
        /// adds four entries to _allCertificates. The first failure in any pass throws, and
        /// certificates already written stay on the card.
        /// </summary>
        private void GenerateAndWriteCerts(AppletType appletType)
        {
            List<Certificate> certs = new List<Certificate>();
            List<CsrWrapper> csrs = new List<CsrWrapper>();

            // 2048-bit keys are requested for every card type.
            uint keySize = 0;
            if (_blankCardService.Card.Type == CardType.PIV)
            {
                keySize = 2048u;
            }
            else
            {
                keySize = 2048u;
            }

            foreach (CertificateType certType in Card.CertificateTypes)
            {
                Logger.Info("\n*********************** Generating CSR for Smartcard Substage Start *********************** \n");

                string genCsrMessage = UserMessageGenerator.GenerateCsrMessage(_blankCardService.Card.Type, appletType);
                var status = new CmsProcessStatus(ConstantStrings.GENERATING_KEYS, StatusType.INPROGRESS, genCsrMessage);
                _callbackWrapper.ClientUpdate(status);

                // The CSR carries the subject UUID, first name and last name from the request and
                // is made using the user PIN.
                var resp = _blankCardService.GenerateCsr(CentralData.CentralData.Request.SubjectUuid, CentralData.CentralData.Request.FirstName, CentralData.CentralData.Request.LastName, keySize, CentralData.CentralData.Request.UserPin, appletType, certType, false);
                if (!resp?.IsSuccess ?? true)
                {
                    throw new CmsProcessException(new CmsProcessStatus(ConstantStrings.GENERATING_KEYS, StatusType.FAIL, ConstantStrings.ERR5008_MESSAGE));
                }

                string genCsrStatusMessage = UserMessageGenerator.GenerateCsrSuccessMessage(certType);
                var succStatus = new CmsProcessStatus(ConstantStrings.GENERATING_KEYS, StatusType.SUCCESS, genCsrStatusMessage);
                _callbackWrapper.ClientUpdate(succStatus);

                Logger.Info("\n*********************** Submitting CSR for Smartcard Substage Start *********************** \n");

                var getCertStatus = new CmsProcessStatus(ConstantStrings.RETRIEVING_CERTIFICATES, StatusType.INPROGRESS, ConstantStrings.INF1005_MESSAGE);
                _callbackWrapper.ClientUpdate(getCertStatus);

                // resp is reused here: the CSR produced on the card is sent to the CMS, and the
                // reply's Data is the CsrWrapper kept for retrieval.
                resp = _cmsService.SubmitCsr(resp.Data, _blankCardService.Card);
                if (!resp?.IsSuccess ?? true)
                {
                    throw new CmsProcessException(new CmsProcessStatus(ConstantStrings.RETRIEVING_CERTIFICATES, StatusType.FAIL, ConstantStrings.ERR5009_MESSAGE));
                }

                csrs.Add(resp.Data);

                string certSubmitMessage = UserMessageGenerator.SubmitCsrSuccessMessage(certType);
                var certSubmitStatus = new CmsProcessStatus(ConstantStrings.RETRIEVING_CERTIFICATES, StatusType.SUCCESS, certSubmitMessage);
                _callbackWrapper.ClientUpdate(certSubmitStatus);
            }

            Logger.Info("\n***********************Retrieving certificates *********************** \n");
            string retrieveCertsMessage = UserMessageGenerator.RetrieveCertsMessage(_blankCardService.Card.Type, appletType);
            var retrieveCertInitStatus = new CmsProcessStatus(ConstantStrings.RETRIEVING_CERTIFICATES, StatusType.INPROGRESS, retrieveCertsMessage);
            _callbackWrapper.ClientUpdate(retrieveCertInitStatus);

            // Retrieval starts only after every CSR for this applet has been submitted.
            foreach (var csr in csrs)
            {
                DataResponse<Certificate> retrieveCertResp = _cmsService.RetrieveCertificate(csr, CentralData.CentralData.Request.UserPin, _blankCardService.Card.SerialNumber);
                if (!retrieveCertResp?.IsSuccess ?? true)
                {
                    throw new CmsProcessException(new CmsProcessStatus(ConstantStrings.RETRIEVING_CERTIFICATES, StatusType.FAIL, ConstantStrings.ERR5009_MESSAGE));
                }

                certs.Add(retrieveCertResp.Data);
            }

            Logger.Info("\n***********************Writing certificates *********************** \n");

            string writeCertsMessage = UserMessageGenerator.WritingCertsMessage(_blankCardService.Card.Type, appletType);
            var writeCertInitStatus = new CmsProcessStatus(ConstantStrings.WRITING_CERTIFICATES, StatusType.INPROGRESS, writeCertsMessage);
            _callbackWrapper.ClientUpdate(writeCertInitStatus);

            foreach (Certificate cert in certs)
            {
                var res = _blankCardService.WriteCertificate(cert, false);
                if (!res?.IsSuccess ?? true)
                {
                    throw new CmsProcessException(new CmsProcessStatus(ConstantStrings.WRITING_CERTIFICATES, StatusType.FAIL, ConstantStrings.ERR5010_MESSAGE));
                }

                string certWriteMessage = UserMessageGenerator.WritingCertMessage(_blankCardService.Card.Type, appletType, cert.CertificateType);
                var writeCertStatus = new CmsProcessStatus(ConstantStrings.WRITING_CERTIFICATES, StatusType.SUCCESS, certWriteMessage);
                _callbackWrapper.ClientUpdate(writeCertStatus);
            }
            // Reached only when every certificate of this applet was written; only then are they
            // added for finalization.
            _allCertificates.AddRange(certs);
            Logger.Info("Issuance Generating and Writing Certs Completed Successfully");
        }

        /// <summary>
        /// Gemalto cards get GemHeal first, and its result is not checked. The card is then blocked
        /// through PinUtility. Each collected certificate is marked as written in the back end, and
        /// the device status is set last.
        /// </summary>
        private void FinalizeIssuance()
        {
            Logger.Info("FinalizeIssuance");
            var finalStatus = new CmsProcessStatus(ConstantStrings.FINALISING_CERTIFICATES, StatusType.INPROGRESS, ConstantStrings.INF1008_MESSAGE);
            _callbackWrapper.ClientUpdate(finalStatus);

            if (_blankCardService.Card.Type == CardType.Gemalto)
            {
                Logger.Info("Finalise - IssuanceHandlerHelper - About to attempt Gemheal");
                _blankCardService.GemHeal(CentralData.CentralData.Request.UserPin);
            }
            PinUtility.BlockSmartcard(_blankCardService);
            DateTime? certExpiry = null;
            foreach (Certificate cert in _allCertificates)
            {
                using X509Certificate2 certificate = new X509Certificate2(Convert.FromBase64String(cert.Content));
                // GetSerialNumberString returns upper-case hex; the back end receives it
                // lower-cased (1A2B becomes 1a2b), while the log line keeps the original case.
                string certSerialNumber = certificate.GetSerialNumberString().ToLower();
                Logger.Info("Generated cert.  SubjectDN: " + certificate.Subject + ", Certificate Serial Number: " + certificate.GetSerialNumberString());
                // The expiry comes from certificates whose CaName is AUTHCA_LOWER. If several
                // match, the last one in the list wins; if none match, certExpiry stays null and
                // no expiry is sent.
                if (cert.CaName == ConstantStrings.AUTHCA_LOWER)
                {
                    certExpiry = certificate.NotAfter;
                }

                CertificateInfo certificateInfo = new CertificateInfo
                {
                    CertificateSerialNumber = certSerialNumber,
                    CaName = cert.CaName,
                    CollectedStatus = Constants.CERT_WRITTEN_TO_SMARTCARD,
                    DeviceSerialNo = _blankCardService.Card.SerialNumber
                };

                var response = _cmsService.UpdateCertCollectionStatus(certificateInfo);
                if (!response?.IsSuccess ?? true)
                {
                    throw new CmsProcessException(new CmsProcessStatus(ConstantStrings.FINALISING_CERTIFICATES, StatusType.FAIL, ConstantStrings.ERR5011_MESSAGE));
                }
            }

            var updateStatus = new CmsProcessStatus(ConstantStrings.FINALISING_CERTIFICATES, StatusType.INPROGRESS, ConstantStrings.INF1008_MESSAGE);
            _callbackWrapper.ClientUpdate(updateStatus);

            Logger.Info("UpdateSmartcardStatus");
            CardStatus cardStatus = new CardStatus
            {
                Uuid = CentralData.CentralData.Request.SubjectUuid,
                SerialNo = _blankCardService.Card.SerialNumber
            };

            // The flags set by the entry points pick the status id and reason here, and the print
            // status below.
            if (_repair)
            {
                cardStatus.StatusId = Constants.SMART_CARD_REPAIRED;
                cardStatus.Reason = ConstantStrings.SMARTCARD_REPAIRED;
            }
            else
            {
                cardStatus.StatusId = Constants.SMART_CARD_ISSUED;
                cardStatus.Reason = ConstantStrings.NEW_SMARTCARD_ISSUED;
            }
       

            if (_issueAndPrint)
            {
                cardStatus.PrintStatus = Constants.PRINTED_STATUS;
            }

            if (certExpiry.HasValue)
            {
                // The format gives year-month-day with a 24-hour time and a fixed ".0" suffix
                // rather than real fractional seconds.
                cardStatus.CertificateExpiryStr = certExpiry.Value.ToString("yyyy'-'MM'-'dd HH:mm:ss.0");
            }

            // A null result counts as failure, by the same ?? true pattern used throughout.
            if (!_cmsService.UpdateSmartCardDeviceStatus(cardStatus)?.IsSuccess ?? true)
            {
                throw new CmsProcessException(new CmsProcessStatus(ConstantStrings.FINALISING_CERTIFICATES, StatusType.FAIL, ConstantStrings.ERR5011_MESSAGE));
            }

            //Clear cache on applet 2 after issuance does not work in pure NextGen model, causes "0x6985 - Conditions of use not satisfied" error
            if (_blankCardService.Card.Type == CardType.Oberthur)
            {
                // A failed applet switch is only logged here, and ClearCache still runs for that
                // applet.
                foreach (AppletType appletType in _blankCardService.Card.Applets)
                {
                    var res = _blankCardService.SetActiveApplet(appletType);
                    if (!res?.IsSuccess ?? true)
                    {
                        Logger.Info("Failed to switch applets for cache clearance.");
                    }

                    _blankCardService.ClearCache(CentralData.CentralData.Request.UserPin);
                }
            }

            Logger.Info("Issuance Finalization completed successfully.");
        }
    }
}
