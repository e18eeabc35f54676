/*
 * Repairs a subject smart card by wiping it and issuing it again. HandleRequest runs the shared
 * setup, validation and card lookup, turns off retry for the rest of the run, then calls
 * DeleteExistingContent and IssueCard in that order. DeleteExistingContent fetches the card's SO
 * PIN from the CMS, marks the device as repaired, resets the user PIN with the SO PIN, formats the
 * card and marks each certificate recorded for the card as deleted. IssueCard hands the same card
 * service and callback wrapper to the issuance helper to run issuance for repair. Back-end setup
 * is delegated to that helper instead of the base class.
 */
using NLog;
using ExternalServices;
using ExternalServices.CardServices;
using ExternalServices.CMS;
using ExternalServices.Model.CmsData;
using ExternalServices.Model.Constants;
using ExternalServices.Model.Exceptions;
using ExternalServices.Model.Responses;
using ExternalServices.Model.Types;
using ExternalServices.Utility;
using ElbeMex.CMS.RequestValidation;
using ElbeMex.CMS.ServiceProvider;
using ElbeMex.CMS.ServiceProviderValidation;
using System;
using System.Text;
using ExternalServices.PlatformServices;
using ElbeMex.CMS.Utility;

namespace ElbeMex.CMS.Handlers
{
    public class RepairHandler : BaseCmsProcessHandler
    {
        private readonly IIssuanceHandlerHelper _issuanceHandlerHelper;
        /// <summary>
        /// Filled in DeleteExistingContent and reused by IssueCard, so IssueCard must run after it.
        /// </summary>
        private CardService _subjectCardService;

        public RepairHandler(IBaseRequestValidator repairRequestValidator, IBaseServiceProvider raAndSubjectServiceProvider,
            IBaseServiceProviderValidator raAndSubjectForCertOpsServiceProviderValidator, ICardServiceProviderFactory cardServiceProviderFactory, 
            IIssuanceHandlerHelper issuanceHandlerHelper, ICmsService cmsService, IPlatformService platformService)
        {
            _requestValidator = repairRequestValidator;
            _serviceProvider = raAndSubjectServiceProvider;
            _serviceProviderValidator = raAndSubjectForCertOpsServiceProviderValidator;
            _cardServiceProviderFactory = cardServiceProviderFactory;
            _issuanceHandlerHelper = issuanceHandlerHelper;
            _cmsService = cmsService;
            _platformService = platformService;
        }

        /// <summary>
        /// Overridden so that the issuance helper, which carries out the reissue, holds the
        /// back-end data for this run.
        /// </summary>
        public override void SetupBackEndCmsData(BackEndOpType backEndOpType)
        {
            _issuanceHandlerHelper.SetupBackEndCmsData(backEndOpType);
        }

        public DataResponse<CmsProcessStatus> HandleRequest()
        {
            // Repair is set up as an issuance operation, matching the reissue it ends with.
            SetupBackEndCmsData(BackEndOpType.IssuanceCard);
            var cmsProcessStatus = new CmsProcessStatus(ConstantStrings.INITIATING_SMARTCARD, StatusType.INPROGRESS, ConstantStrings.INF1001_MESSAGE);
            _callbackWrapper.ClientUpdate(cmsProcessStatus);
            ValidateRequest();
            GetCardInfo(false);
            var scanningStatus = new CmsProcessStatus(ConstantStrings.INITIATING_SMARTCARD, StatusType.INPROGRESS, ConstantStrings.INF1014_MESSAGE);
            _callbackWrapper.ClientUpdate(scanningStatus);
            // Two progress updates bracket the card lookup: one when the run starts and a scanning
            // one before the cards are validated.
            ValidateCards();
            // As the repair involves multiple commands to the Platform, if a failure occurred mid-way, it would disrupt the
            // flow and would end up in some wrong state. So the retry should be disabled.
            CmsHub.RetryStateData.AddOrUpdate("retryAllowed", false, (key, oldValue) => false);

            // Set only after retry is disabled and validation has passed, so it covers the
            // deletion and issuance stages.
            LogServerSideMessage = true;

            // Order matters: deletion fills _subjectCardService and resets the card before
            // IssueCard reissues it, and if deletion throws, nothing is issued.
            DeleteExistingContent();
            IssueCard();

            var cmsProcessStatusDone = new CmsProcessStatus(ConstantStrings.PROCESS_DONE, StatusType.SUCCESS, ConstantStrings.INF1009_MESSAGE);
            return ResponseBuilder.GetResponse(true, cmsProcessStatusDone);
        }

        private void DeleteExistingContent()
        {
            Logger.Info("\n***********************Repair - Deleting Existing Content Stage Start *********************** \n");
            var cmsProcessStatus = new CmsProcessStatus(ConstantStrings.INITIATING_SMARTCARD, StatusType.INPROGRESS, ConstantStrings.INF1010_MESSAGE);
            _callbackWrapper.ClientUpdate(cmsProcessStatus);
            _subjectCardService = _serviceProvider.GetSubjectCardService();

            // We need to make one more request for CardDetails as the card repair requirement doesn't have sopin in
            // the payload
            var cardDetailsResponse = _cmsService.GetSmartCardDevice(null, _subjectCardService.Card.SerialNumber,
                _subjectCardService.Card.ATR, true, null);

            // The lookup uses serial number and ATR with no UUID; a null or unsuccessful response
            // stops the repair before the card is touched.
            if (!cardDetailsResponse?.IsSuccess ?? true)
            {
                Logger.Info("Subject card database check when trying to get SoPin failed");
                throw new CmsProcessException(new CmsProcessStatus(ConstantStrings.DELETE_ALL, StatusType.ERROR, ConstantStrings.ERR5022_MESSAGE));
            }

            Logger.Info("RepairHandler - data successfully retrieved about subject card from database including SoPin.");
            _subjectCardService.Card.CardDetails = cardDetailsResponse.Data;

            Logger.Info("UpdateSmartcardDeviceStatus");
            // The device is marked repaired in the database before any card command, so that
            // status stays even if a later step fails.
            var cardStatus = new CardStatus
            {
                Uuid = CentralData.CentralData.Request.SubjectUuid,
                SerialNo = _subjectCardService.Card.SerialNumber,
                TransStatusId = Constants.SMART_CARD_REPAIRED
            };

            var updateSmartcardDeviceStatusRs = _cmsService.UpdateSmartCardDeviceStatus(cardStatus);
            if (!updateSmartcardDeviceStatusRs?.IsSuccess ?? true)
            {
                throw new CmsProcessException(new CmsProcessStatus(ConstantStrings.DELETE_ALL, StatusType.ERROR, ConstantStrings.UPDATE_SMARTCARD_DEVICE_STATUS_ERROR));
            }

            // The unblock sets the user PIN to the PIN in the request, so the format step below
            // can use the PIN the user already supplied.
            string soPin = _subjectCardService.Card.CardDetails.SoPin;
            string userPin = CentralData.CentralData.Request.UserPin;

            var settingUserPinStatus = new CmsProcessStatus(ConstantStrings.INITIATING_SMARTCARD, StatusType.INPROGRESS, ConstantStrings.INF1016_MESSAGE);
            _callbackWrapper.ClientUpdate(settingUserPinStatus);

            Response unblockSmartCardResponse = null;
            // Same conversion as in the unlock flow: PIV gets the Base64-decoded SO PIN and the
            // ASCII bytes of the PIN, while other types get both as strings.
            if (_subjectCardService.Card.Type == CardType.PIV)
            {
                byte[] soPinData = Convert.FromBase64String(soPin);
                byte[] pinData = Encoding.ASCII.GetBytes(userPin);
                unblockSmartCardResponse = _subjectCardService.UnblockPivUserPin(soPinData, pinData);
            }
            else
            {
                unblockSmartCardResponse = _subjectCardService.UnblockUserPin(soPin, userPin);
            }

            if (!unblockSmartCardResponse?.IsSuccess ?? true)
            {
                Logger.Info("UnblockUserPin method call failed");
                throw new CmsProcessException(new CmsProcessStatus(ConstantStrings.INITIATING_SMARTCARD, StatusType.ERROR, ConstantStrings.ERR5019_MESSAGE));
            }

            Logger.Info("UnblockUserPin method call success");

            var userPinSetStatus = new CmsProcessStatus(ConstantStrings.INITIATING_SMARTCARD, StatusType.INPROGRESS, ConstantStrings.INF1003_MESSAGE);
            _callbackWrapper.ClientUpdate(userPinSetStatus);

            // FormatCard is passed the user PIN just set by the unblock; a null or failed result
            // throws with the deletion error.
            if (!_subjectCardService.FormatCard(userPin)?.IsSuccess ?? true)
            {
                Logger.Info("Deleting all objects from the card failed");
                throw new CmsProcessException(new CmsProcessStatus(ConstantStrings.INITIATING_SMARTCARD, StatusType.ERROR, ConstantStrings.ERR5023_MESSAGE));
            }

            // From here on, failures are only logged: the card is already formatted, so problems
            // with the certificate records do not stop the reissue.
            var cmsCertDetailsResponse = _cmsService.GetCertificateDetails(_subjectCardService.Card.SerialNumber, CentralData.CentralData.Request.SubjectUuid, null);
            if (!cmsCertDetailsResponse?.IsSuccess ?? true)
            {
                Logger.Info("GetCertificateDetails method call failed.  Continue with the repair process");
            }

            var certInfoList = cmsCertDetailsResponse?.Data?.CertificateList;

            // A null response, null data and an empty list all count as zero and end deletion
            // early; IssueCard still runs afterwards.
            if ((certInfoList?.Count ?? 0) == 0)
            {
                Logger.Info("GetCertificateDetails method call didn't return any data.  Continuing with the repair process.");
                return;
            }

            foreach (CertificateInfo  certInfo in certInfoList)
            {
                Logger.Info("Updating database about cert deletion for cert that was in key container: " + certInfo.KeyContainerName);

                // Each record is changed in place and written back; a failed update is only logged
                // and the loop moves on to the next record.
                certInfo.CollectedStatus = Constants.CERT_DELETED_FROM_SMARTCARD;
                certInfo.KeyContainerStatus = Constants.CONTAINER_DELETED;

                var cmsUpdateCertStatusResponse = _cmsService.UpdateCertCollectionStatus(certInfo);
                if (!cmsUpdateCertStatusResponse?.IsSuccess ?? true)
                {
                    Logger.Info("UpdateCertCollectionStatus method call failed.  Continuing with the repair process.");
                }

                // One in-progress update is sent per certificate, so three records produce three
                // client updates.
                var deletingKeysStatus = new CmsProcessStatus(ConstantStrings.DELETE_ALL, StatusType.INPROGRESS, ConstantStrings.INF1010_MESSAGE);
                _callbackWrapper.ClientUpdate(deletingKeysStatus);
            }
            Logger.Info("Deletion of keys and updating of old cert records completed.  Continuing with the repair process.");
        }

        private void IssueCard()
        {
            // The helper treats the card that was just wiped as its blank card and reports
            // progress through this handler's callback wrapper.
            _issuanceHandlerHelper.BlankCardService = _subjectCardService;
            _issuanceHandlerHelper.CallbackWrapper = _callbackWrapper;
            // The layout is set to the CAREID constant for every repair.
            _issuanceHandlerHelper.CardLayout = ConstantStrings.CAREID;
            _issuanceHandlerHelper.RunIssuanceForRepair();
        }
    }
}
