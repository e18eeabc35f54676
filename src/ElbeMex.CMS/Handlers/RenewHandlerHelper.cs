/*
 * Performs the card-side and CMS-side work of a smartcard renewal for whichever handler sets its
 * card service and callback wrapper. RunRenew checks Gemalto card content, records the card as
 * renewed and loads the old certificate list from CMS. It then, for each applet, generates and
 * submits a CSR per certificate type, retrieves and writes the new certificates, and retires the
 * old key containers. FinalizeRenew reports the new certificates and the card status to CMS, then
 * runs card-type-specific tidy-up. The old and new certificate lists are instance state carried
 * from the per-applet steps into finalisation, so the steps must run in this order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using CentralData;
using ExternalServices;
using ExternalServices.CardServices;
using ExternalServices.CMS;
using ExternalServices.Model.Certificates;
using ExternalServices.Model.CmsData;
using ExternalServices.Model.Constants;
using ExternalServices.Model.Device;
using ExternalServices.Model.Exceptions;
using ExternalServices.Model.Responses;
using ExternalServices.Model.Types;
using ExternalServices.PlatformServices;
using ElbeMex.CMS.Utility;
using NLog;

namespace ElbeMex.CMS.Handlers
{
    public class RenewHandlerHelper : IRenewHandlerHelper
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private CardService _subjectCardService;
        private ICallbackWrapper _callbackWrapper;
        protected ICmsService _cmsService;
        protected IPlatformService _platformService;
        /// <summary>
        /// Stays null when CMS returns no old certificates, and DeleteOldCertsFromApplet treats
        /// null as an empty list. Entries are shared by every applet pass and are modified in
        /// place.
        /// </summary>
        private List<CertificateInfo> _allOldCertificates;
        /// <summary>
        /// Only ever appended to, once per applet, so FinalizeRenew can report the certificates
        /// from all applets in one pass.
        /// </summary>
        private List<Certificate> _allNewCertificates = new List<Certificate>();


        public RenewHandlerHelper(ICmsService cmsService, IPlatformService platformService)
        {
            _cmsService = cmsService;
            _platformService = platformService;
        }

        /// <summary>
        /// Setup is skipped when no CMS service was injected.
        /// </summary>
        public void SetupBackEndCmsData(BackEndOpType backEndOpType)
        {
            if (_cmsService != null)
                _cmsService.SetupCmsData(backEndOpType);
        }

        /// <summary>
        /// Write-only; it must be set before RunRenew, which dereferences the card service without
        /// checking for null.
        /// </summary>
        public CardService SubjectCardService
        {
            set { _subjectCardService = value;}
        }

        public ICallbackWrapper CallbackWrapper
        {
            set { _callbackWrapper = value; }
        }

        /// <summary>
        /// The core method for renewing a smartcard.
        /// </summary>
        public void RunRenew()
        {
            // check that all card content is valid
            CheckCardContentValid();

            // Initialise the Renew Process.
            InitializeRenew();

            // The self-renew applet list takes priority, and every applet on the card is used only
            // when that list is null. An empty but non-null list processes no applets, yet
            // FinalizeRenew still runs.
            var appletsToProcess = new List<AppletType>();
            if (_subjectCardService.Card.AppletsToSelfRenew != null)
            {
                appletsToProcess = _subjectCardService.Card.AppletsToSelfRenew;
            }
            else
            {
                appletsToProcess = _subjectCardService.Card.Applets;
            }

            // For a dual applet card, process each applet in turn
            foreach (var applet in appletsToProcess)
            {
                var switchAppletsResponse = _subjectCardService.SetActiveApplet(applet);
                // A null response counts as failure, as it does for every ?.IsSuccess != true
                // check in this class.
                if (switchAppletsResponse?.IsSuccess != true)
                {
                    Logger.Info("Failed to switch applets.");
                    throw new CmsProcessException(new CmsProcessStatus(ConstantStrings.GENERATING_KEYS,
                        StatusType.ERROR, ConstantStrings.ERR5022_MESSAGE));
                }

                // GENERATING_KEYS and RETRIEVING_CERTS together
                GenerateAndWriteNewCerts(applet);

                // FINALISING_CERTS
                DeleteOldCertsFromApplet(applet);
            }

            // After all actions on applets
            FinalizeRenew();
        }

        /// <summary>
        /// Only Gemalto cards are checked. A failed or null response is treated as inconclusive and
        /// renewal continues. Only a successful response that reports invalid content stops the
        /// process, with ERR5025.
        /// </summary>
        private void CheckCardContentValid()
        {
            // Card content is only checked for Gemalto cards.
            if (_subjectCardService.Card.Type != CardType.Gemalto)
            {
                return;
            }

            var isCardContentValidResponse = _subjectCardService.IsCardContentValid();

            if (isCardContentValidResponse?.IsSuccess != true)
            {
                Logger.Info("Method to check whether card content is valid failed.  Continuing with Renew operation.");
                return;
            }

            if (!isCardContentValidResponse.Data)
            {
                Logger.Info("Card content is NOT valid.  Can NOT continue with  with Renew operation.");
                throw new CmsProcessException(new CmsProcessStatus(ConstantStrings.INITIATING_SMARTCARD,
                    StatusType.ERROR, ConstantStrings.ERR5025_MESSAGE));
            }

            Logger.Info("Card content is valid.  Continuing with Renew operation.");
        }

        /// <summary>
        /// Must run before any applet is processed. It first records the renewed status for the
        /// card and throws if CMS rejects that update, then fetches the old certificates for the
        /// card serial and the subject.
        /// </summary>
        private void InitializeRenew()
        {
            Logger.Info("UpdateSmartcardDeviceStatus");
            var cardStatus = new CardStatus
            {
                Uuid = CentralData.CentralData.Request.SubjectUuid,
                SerialNo = _subjectCardService.Card.SerialNumber,
                TransStatusId = Constants.SMART_CARD_RENEWED
            };

            var updateStatusResponse = _cmsService.UpdateSmartCardDeviceStatus(cardStatus);
            if (updateStatusResponse?.IsSuccess != true)
            {
                throw new CmsProcessException(new CmsProcessStatus(ConstantStrings.DELETE_ALL,
                    StatusType.ERROR, ConstantStrings.UPDATE_SMARTCARD_DEVICE_STATUS_ERROR));
            }

            var certificateDetailsResponse = _cmsService.GetCertificateDetails(_subjectCardService.Card.SerialNumber,
                CentralData.CentralData.Request.SubjectUuid, null);
            if (certificateDetailsResponse?.IsSuccess != true)
            {
                Logger.Info("GetCertificateDetails method call failed.");
            }

            var oldCertificates = certificateDetailsResponse?.Data?.CertificateList;
            // A failed lookup and an empty result are handled alike: _allOldCertificates stays
            // null, so no old containers are deleted or updated later.
            if ((oldCertificates?.Count ?? 0) == 0)
            {
                Logger.Info("GetCertificateDetails method call didn't return any data.  Continuing with the renew process.");
                return;
            }

            _allOldCertificates = oldCertificates;
        }

        /// <summary>
        /// Works in three passes per applet: generate and submit one CSR per certificate type, then
        /// retrieve a certificate for every submitted CSR, then write them all to the card. No
        /// certificate is written until all CSRs are submitted and all certificates retrieved. Any
        /// failure throws a CmsProcessException tagged with the stage that failed.
        /// </summary>
        private void GenerateAndWriteNewCerts(AppletType appletType)
        {
            var newCertificates = new List<Certificate>();
            var submittedCsrs = new List<CsrWrapper>();

            // Both branches give 2048 bits, so the key size is the same for every card type.
            uint keySize;
            if (_subjectCardService.Card.Type == CardType.PIV)
            {
                keySize = 2048u;
            }
            else
            {
                keySize = 2048u;
            }

            // CertificateTypes is read from the Card type itself, not from this card instance, so
            // the same certificate types are requested for every applet.
            foreach (var certificateType in Card.CertificateTypes)
            {
                Logger.Info("\n*********************** Generating CSR for Smartcard Substage Start *********************** \n");
                var generatingStatus = new CmsProcessStatus(ConstantStrings.GENERATING_KEYS, StatusType.INPROGRESS, ConstantStrings.INF1004_MESSAGE);
                _callbackWrapper.ClientUpdate(generatingStatus);

                var generateCsrResponse = _subjectCardService.GenerateCsr(
                    CentralData.CentralData.Request.SubjectUuid,
                    CentralData.CentralData.Request.FirstName,
                    CentralData.CentralData.Request.LastName,
                    keySize,
                    CentralData.CentralData.Request.UserPin,
                    appletType,
                    certificateType,
                    true);
                if (generateCsrResponse?.IsSuccess != true)
                {
                    throw new CmsProcessException(new CmsProcessStatus(ConstantStrings.GENERATING_KEYS,
                        StatusType.ERROR, ConstantStrings.ERR5008_MESSAGE));
                }

                var generatedMessage = UserMessageGenerator.GenerateCsrSuccessMessage(certificateType);
                _callbackWrapper.ClientUpdate(new CmsProcessStatus(ConstantStrings.GENERATING_KEYS, StatusType.SUCCESS, generatedMessage));

                Logger.Info("\n*********************** Submitting CSR for Smartcard Substage Start *********************** \n");
                var submittingStatus = new CmsProcessStatus(ConstantStrings.RETRIEVING_CERTIFICATES, StatusType.INPROGRESS, ConstantStrings.INF1005_MESSAGE);
                _callbackWrapper.ClientUpdate(submittingStatus);

                // The CSR data produced on the card goes to CMS together with the card. The
                // returned wrapper is what RetrieveCertificate needs in the next pass.
                var submitCsrResponse = _cmsService.SubmitCsr(generateCsrResponse.Data, _subjectCardService.Card);
                if (submitCsrResponse?.IsSuccess != true)
                {
                    throw new CmsProcessException(new CmsProcessStatus(ConstantStrings.RETRIEVING_CERTIFICATES,
                        StatusType.ERROR, ConstantStrings.ERR5009_MESSAGE));
                }

                submittedCsrs.Add(submitCsrResponse.Data);

                var submittedMessage = UserMessageGenerator.SubmitCsrSuccessMessage(certificateType);
                _callbackWrapper.ClientUpdate(new CmsProcessStatus(ConstantStrings.RETRIEVING_CERTIFICATES, StatusType.SUCCESS, submittedMessage));
            }

            Logger.Info("\n***********************Retrieving certificates *********************** \n");
            var retrievingStatus = new CmsProcessStatus(ConstantStrings.RETRIEVING_CERTIFICATES, StatusType.INPROGRESS, ConstantStrings.INF1006_MESSAGE);
            _callbackWrapper.ClientUpdate(retrievingStatus);

            foreach (var csr in submittedCsrs)
            {
                // Retrieval passes the user PIN and the card serial number along with each
                // submitted CSR.
                var retrieveResponse = _cmsService.RetrieveCertificate(csr, CentralData.CentralData.Request.UserPin, _subjectCardService.Card.SerialNumber);
                if (retrieveResponse?.IsSuccess != true)
                {
                    throw new CmsProcessException(new CmsProcessStatus(ConstantStrings.RETRIEVING_CERTIFICATES,
                        StatusType.ERROR, ConstantStrings.ERR5009_MESSAGE));
                }

                newCertificates.Add(retrieveResponse.Data);
            }

            Logger.Info("\n***********************Writing certificates *********************** \n");
            var writingStatus = new CmsProcessStatus(ConstantStrings.WRITING_CERTIFICATES, StatusType.INPROGRESS, ConstantStrings.INF1007_MESSAGE);
            _callbackWrapper.ClientUpdate(writingStatus);

            foreach (var certificate in newCertificates)
            {
                var writeResponse = _subjectCardService.WriteCertificate(certificate, true);
                if (writeResponse?.IsSuccess != true)
                {
                    throw new CmsProcessException(new CmsProcessStatus(ConstantStrings.WRITING_CERTIFICATES,
                        StatusType.ERROR, ConstantStrings.ERR5010_MESSAGE));
                }

                var writingMessage = UserMessageGenerator.WritingCertMessage(_subjectCardService.Card.Type, appletType, certificate.CertificateType);
                _callbackWrapper.ClientUpdate(new CmsProcessStatus(ConstantStrings.WRITING_CERTIFICATES, StatusType.SUCCESS, writingMessage));
            }

            // Added only after every write for this applet has succeeded, so FinalizeRenew reports
            // certificates only from applets that were fully written.
            _allNewCertificates.AddRange(newCertificates);
            Logger.Info("Renew Generating and Writing Certs Completed Successfully");
        }

        /// <summary>
        /// Called after the new certificates are on the applet, so old entries are retired only
        /// once their replacements exist.
        /// </summary>
        private void DeleteOldCertsFromApplet(AppletType appletType)
        {
            Logger.Info("DeleteOldCertsFromApplet method start");
            var finalisingStatus = new CmsProcessStatus(ConstantStrings.FINALISING_CERTIFICATES, StatusType.INPROGRESS, ConstantStrings.INF1010_MESSAGE);
            _callbackWrapper.ClientUpdate(finalisingStatus);

            var oldCertificates = _allOldCertificates ?? new List<CertificateInfo>();

            // PIV cards take a separate path. Reserved content is moved once per call using the
            // user PIN, and a failure throws a plain Exception rather than a CmsProcessException.
            // After that, every old certificate is marked deleted in CMS, whatever its applet, and
            // no key container is deleted by name.
            if (_subjectCardService.Card.Type == CardType.PIV)
            {
                var moveResponse = _subjectCardService.MovePivReservedContent(CentralData.CentralData.Request.UserPin);
                if (moveResponse?.IsSuccess != true)
                {
                    Logger.Error("Failed to move the series 9 card key containers after adding new ones.");
                    throw new Exception("Failed to move series 9 card key containers during renewal.");
                }

                Logger.Info("Successfully moved the series 9 card key containers after adding new ones.");

                foreach (var oldCertificate in oldCertificates)
                {
                    // Cuts the name at the first '@', so "name@suffix" becomes "name". The stored
                    // entry is changed in place, so later applet passes see the shortened name.
                    if (oldCertificate.KeyContainerName.Contains("@"))
                    {
                        var keyContainerName = oldCertificate.KeyContainerName;
                        var index = keyContainerName.IndexOf("@");
                        oldCertificate.KeyContainerName = keyContainerName.Substring(0, index);
                    }

                    _callbackWrapper.ClientUpdate(new CmsProcessStatus(ConstantStrings.FINALISING_CERTIFICATES, StatusType.INPROGRESS, ConstantStrings.INF1010_MESSAGE));

                    oldCertificate.CollectedStatus = Constants.CERT_DELETED_FROM_SMARTCARD;
                    oldCertificate.KeyContainerStatus = Constants.CONTAINER_DELETED;
                    // A failed CMS update is only logged, and renewal continues.
                    if (_cmsService.UpdateCertCollectionStatus(oldCertificate)?.IsSuccess != true)
                    {
                        Logger.Info("UpdateCertCollectionStatus method call failed.  Continuing with the renew process.");
                    }
                }
            }
            else
            {
                // Old certificates are matched against the applet string that CMS returned. For
                // applet types other than Compatibility and Agile no filter applies, so every old
                // certificate is processed.
                foreach (var oldCertificate in oldCertificates)
                {
                    // Only delete the certificates belonging to the applet being processed
                    if (appletType == AppletType.Compatibility && oldCertificate.AppletType != ConstantStrings.COMPATIBILITY)
                    {
                        continue;
                    }

                    if (appletType == AppletType.Agile && oldCertificate.AppletType != ConstantStrings.AGILE)
                    {
                        continue;
                    }

                    if (oldCertificate.KeyContainerName.Contains("@"))
                    {
                        var fullKeyContainerName = oldCertificate.KeyContainerName;
                        var index = fullKeyContainerName.IndexOf("@");
                        oldCertificate.KeyContainerName = fullKeyContainerName.Substring(0, index);
                    }

                    var keyContainerName = oldCertificate.KeyContainerName;
                    Logger.Info("About to delete key container: " + keyContainerName);

                    // A failed delete is logged but not fatal; CMS is still told below that the
                    // container was deleted.
                    var deleteResponse = _subjectCardService.DeleteByKeyContainerName(CentralData.CentralData.Request.UserPin, keyContainerName);
                    if (deleteResponse?.IsSuccess != true)
                    {
                        Logger.Info("Deleting key container: " + keyContainerName + " failed.  Continuing with the rest of renewal process.");
                    }
                    else
                    {
                        Logger.Info("Key container deleted from smartcard successfully.");
                    }

                    _callbackWrapper.ClientUpdate(new CmsProcessStatus(ConstantStrings.FINALISING_CERTIFICATES, StatusType.INPROGRESS, ConstantStrings.INF1010_MESSAGE));

                    oldCertificate.CollectedStatus = Constants.CERT_DELETED_FROM_SMARTCARD;
                    oldCertificate.KeyContainerStatus = Constants.CONTAINER_DELETED;
                    if (_cmsService.UpdateCertCollectionStatus(oldCertificate)?.IsSuccess != true)
                    {
                        Logger.Info("UpdateCertCollectionStatus method call failed.  Continuing with the renew process.");
                    }
                }
            }
        }

        /// <summary>
        /// Runs once, after all applets are done. Each new certificate is decoded from Base64 into
        /// an X509Certificate2, and its serial number is lowercased. CMS is then told the
        /// certificate was written to this card, and a rejected update throws ERR5011. The NotAfter
        /// of the auth CA certificate becomes the card's expiry; if several certificates match, the
        /// last one wins.
        /// </summary>
        private void FinalizeRenew()
        {
            Logger.Info("FinalizeRenew");
            var finalisingStatus = new CmsProcessStatus(ConstantStrings.FINALISING_CERTIFICATES, StatusType.INPROGRESS, ConstantStrings.INF1008_MESSAGE);
            _callbackWrapper.ClientUpdate(finalisingStatus);

            DateTime? authCertificateExpiry = null;

            foreach (var newCertificate in _allNewCertificates)
            {
                // The using declaration disposes each certificate at the end of its loop
                // iteration.
                using var x509Certificate = new X509Certificate2(Convert.FromBase64String(newCertificate.Content));
                var serialNumber = x509Certificate.GetSerialNumberString().ToLower();
                Logger.Info("Generated cert.  SubjectDN: " + x509Certificate.Subject + ", Certificate Serial Number: " + x509Certificate.GetSerialNumberString());

                if (newCertificate.CaName == ConstantStrings.AUTHCA_LOWER)
                {
                    authCertificateExpiry = x509Certificate.NotAfter;
                }

                var certificateInfo = new CertificateInfo
                {
                    CertificateSerialNumber = serialNumber,
                    CaName = newCertificate.CaName,
                    CollectedStatus = Constants.CERT_WRITTEN_TO_SMARTCARD,
                    DeviceSerialNo = _subjectCardService.Card.SerialNumber
                };

                if (_cmsService.UpdateCertCollectionStatus(certificateInfo)?.IsSuccess != true)
                {
                    throw new CmsProcessException(new CmsProcessStatus(ConstantStrings.FINALISING_CERTIFICATES,
                        StatusType.ERROR, ConstantStrings.ERR5011_MESSAGE));
                }
            }

            Logger.Info("UpdateSmartcardStatus");
            var cardStatus = new CardStatus
            {
                Uuid = CentralData.CentralData.Request.SubjectUuid,
                SerialNo = _subjectCardService.Card.SerialNumber
            };

            // Status and reason are set only for the two renew life cycles. Any other life cycle
            // sends the card status with just the Uuid, the serial number and any expiry.
            if (CentralData.CentralData.Request.LifeCycleId == LifeCycleIds.RA_RENEW)
            {
                cardStatus.StatusId = Constants.SMART_CARD_RENEWED;
                cardStatus.Reason = ConstantStrings.CERTIFICATE_RENEWED_RA;
            }
            else if (CentralData.CentralData.Request.LifeCycleId == LifeCycleIds.SELF_RENEW)
            {
                cardStatus.StatusId = Constants.SMART_CARD_RENEWED;
                cardStatus.Reason = ConstantStrings.CERTIFICATE_RENEWED_SELFSERVICE;
            }

            if (authCertificateExpiry.HasValue)
            {
                // The format gives year-month-day with 24-hour time and a literal ".0" ending. The
                // expiry is left unset when no auth CA certificate was written.
                cardStatus.CertificateExpiryStr = authCertificateExpiry.Value.ToString("yyyy'-'MM'-'dd HH:mm:ss.0");
            }

            if (_cmsService.UpdateSmartCardDeviceStatus(cardStatus)?.IsSuccess != true)
            {
                throw new CmsProcessException(new CmsProcessStatus(ConstantStrings.FINALISING_CERTIFICATES,
                    StatusType.ERROR, ConstantStrings.ERR5011_MESSAGE));
            }

            // Cache clearance runs only for Oberthur cards, and only when the platform reports the
            // latest OT middleware. It visits every applet on the card, not just the renewed ones.
            // A failed applet switch is only logged, and ClearCache is still called.
            if (CentralData.CentralData.PlatformData.IsLatestOTMiddlewareInstalled)
            {
                Logger.Info("Latest OT middleware IS installed, so call cache clearance.");
                if (_subjectCardService.Card.Type == CardType.Oberthur)
                {
                    foreach (var applet in _subjectCardService.Card.Applets)
                    {
                        if (_subjectCardService.SetActiveApplet(applet)?.IsSuccess != true)
                        {
                            Logger.Info("Failed to switch applets for cache clearance.");
                        }

                        _subjectCardService.ClearCache(CentralData.CentralData.Request.UserPin);
                    }
                }
            }

            // Gemalto cards get GemHeal with the user PIN as the last step, and its result is not
            // checked.
            if (_subjectCardService.Card.Type == CardType.Gemalto)
            {
                _subjectCardService.GemHeal(CentralData.CentralData.Request.UserPin);
            }

            Logger.Info("Renew Finalization completed successfully.");
        }
    }
}
