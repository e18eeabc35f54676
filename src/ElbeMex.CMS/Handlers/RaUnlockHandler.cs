/*
 * Unblocks the user PIN of a subject card and sets a new one, using the card's SO PIN fetched from
 * the CMS database. HandleRequest runs the shared setup, validation and card lookup steps and then
 * calls Handle. Handle fetches the card's device record, requires a non-zero device id and a
 * non-empty SoPin, stores the record on the card and calls the unblock method that matches the
 * card type. Every failed check throws CmsProcessException with the same unblock error status, so
 * success is returned only after the card accepts the new PIN.
 */
using NLog;
using ExternalServices;
using ExternalServices.CardServices;
using ExternalServices.CMS;
using ExternalServices.Model.Constants;
using ExternalServices.Model.Exceptions;
using ExternalServices.Model.Responses;
using ExternalServices.Model.Types;
using ExternalServices.PlatformServices;
using ExternalServices.Utility;
using ElbeMex.CMS.RequestValidation;
using ElbeMex.CMS.ServiceProvider;
using ElbeMex.CMS.ServiceProviderValidation;
using System;
using System.Text;
using ElbeMex.CMS.Utility;

namespace ElbeMex.CMS.Handlers
{
    public class RaUnlockHandler : BaseCmsProcessHandler
    {
        /// <summary>
        /// Assigned in Handle from the service provider and used only within that call.
        /// </summary>
        private CardService _subjectCardService;
        
        public RaUnlockHandler(IBaseRequestValidator raUnlockRequestValidator, IBaseServiceProvider raAndSubjectServiceProvider,
            IBaseServiceProviderValidator raAndSubjectServiceProviderValidator, ICardServiceProviderFactory cardServiceProviderFactory, 
            ICmsService cmsService, IPlatformService platformService)
        {
            _requestValidator = raUnlockRequestValidator;
            _serviceProvider = raAndSubjectServiceProvider;
            _serviceProviderValidator = raAndSubjectServiceProviderValidator;
            _cardServiceProviderFactory = cardServiceProviderFactory;
            _cmsService = cmsService;
            _platformService = platformService;
        }

        public DataResponse<CmsProcessStatus> HandleRequest()
        {
            SetupBackEndCmsData(BackEndOpType.RaUnlock);

            var cmsProcessStatus = new CmsProcessStatus(ConstantStrings.UNBLOCK_SMARTCARDPIN, StatusType.INPROGRESS, ConstantStrings.PROCESS_START);
            _callbackWrapper.ClientUpdate(cmsProcessStatus);

            ValidateRequest();
            GetCardInfo(false);
            ValidateCards();

            LogServerSideMessage = true;

            Handle();

            var cmsProcessStatusDone = new CmsProcessStatus(ConstantStrings.UNBLOCK_SMARTCARDPIN, StatusType.SUCCESS, ConstantStrings.INF1009_MESSAGE);
            return ResponseBuilder.GetResponse(true, cmsProcessStatusDone);
        }

        private void Handle()
        {
            _subjectCardService = _serviceProvider.GetSubjectCardService();

            // Looks the card up by UUID, serial number and ATR; the returned record must carry the
            // SoPin used further down.
            var cardDetailsResponse = _cmsService.GetSmartCardDevice(_subjectCardService.Card.Uuid,
                _subjectCardService.Card.SerialNumber, _subjectCardService.Card.ATR, true, null);
            if (!cardDetailsResponse?.IsSuccess ?? true)
            {
                Logger.Info("Subject card database check when trying to get SoPin failed");
                throw new CmsProcessException(new CmsProcessStatus(ConstantStrings.UNBLOCK_SMARTCARDPIN, StatusType.ERROR, ConstantStrings.ERR5022_MESSAGE));
            }

            // A successful response can still hold an empty record, so a null or 0
            // SmartCardDevicesId is also treated as failure.
            if (cardDetailsResponse.Data.SmartCardDevicesId is null || cardDetailsResponse.Data.SmartCardDevicesId == 0)
            {
                Logger.Info("Subject card database check when trying to get SoPin failed.  SmartCardDevicesId is not valid.");
                throw new CmsProcessException(new CmsProcessStatus(ConstantStrings.UNBLOCK_SMARTCARDPIN, StatusType.ERROR, ConstantStrings.ERR5022_MESSAGE));
            }

            Logger.Info("Data successfully retrieved about subject card from database including SoPin.");
            // Storing the record on the card object means SoPin is then read from the card
            // service's own copy.
            _subjectCardService.Card.CardDetails = cardDetailsResponse.Data;
            
            string soPin = _subjectCardService.Card.CardDetails.SoPin;
            // The new PIN comes from the shared request, not from the device record.
            string newUserPin = CentralData.CentralData.Request.NewUserPin;
            
            // A null or empty SoPin stops the run before any unblock command reaches the card.
            if (string.IsNullOrEmpty(soPin))
            {
                Logger.Info("SoPin has not been successfullly retrieved from database.");
                throw new CmsProcessException(new CmsProcessStatus(ConstantStrings.UNBLOCK_SMARTCARDPIN, StatusType.ERROR, ConstantStrings.ERR5022_MESSAGE));
            }

            Response response = null;
            // PIV cards take raw bytes: the stored SO PIN is Base64 text decoded to bytes, and the
            // new PIN is sent as its ASCII bytes (e.g. "1234" becomes 0x31 0x32 0x33 0x34). Other
            // card types take both PINs as strings.
            if (_subjectCardService.Card.Type == CardType.PIV)
            {
                byte[] soPinData = Convert.FromBase64String(soPin);
                byte[] pinData = Encoding.ASCII.GetBytes(newUserPin);
                response = _subjectCardService.UnblockPivUserPin(soPinData, pinData);
            }
            else
            {
                response = _subjectCardService.UnblockUserPin(soPin, newUserPin);
            }


            // A null or failed unblock result gets the same error status as the lookup failures
            // above.
            if (!response?.IsSuccess ?? true)
            {
                Logger.Info("UnblockUserPin method call failed");
                throw new CmsProcessException(new CmsProcessStatus(ConstantStrings.UNBLOCK_SMARTCARDPIN, StatusType.ERROR, ConstantStrings.ERR5022_MESSAGE));
            }

            Logger.Info("Unlock Smartcard completed successfully");
        }
    }
}
