/*
 * Unblocks the subject smartcard's user PIN for a self-service unlock request. HandleRequest does
 * back-end setup with BackEndOpType.SelfUnlock, validates the request, sends progress updates,
 * reads and validates the cards, and then calls UnlockCard. UnlockCard checks the card's
 * authentication certificate, records its serial number on the CMS service and fetches the card's
 * record, including the SoPin, from the CMS. It then unblocks the PIN with a call chosen by card
 * type. Every failure throws a CmsProcessException, so a response is only built after the unblock
 * succeeds.
 */
using ExternalServices;
using ExternalServices.CardServices;
using ExternalServices.CMS;
using ExternalServices.Model.CmsData;
using ExternalServices.Model.Constants;
using ExternalServices.Model.Exceptions;
using ExternalServices.Model.Responses;
using ExternalServices.Model.Types;
using ExternalServices.PlatformServices;
using ExternalServices.Utility;
using Microsoft.AspNet.SignalR;
using ElbeMex.CMS.RequestValidation;
using ElbeMex.CMS.ServiceProvider;
using ElbeMex.CMS.ServiceProviderValidation;
using ElbeMex.CMS.Utility;
using NLog;
using System;
using System.Security.Cryptography.X509Certificates;

namespace ElbeMex.CMS.Handlers
{
    public class SelfServiceUnlockHandler : BaseCmsProcessHandler
    {
        private CardService _subjectCardService;

        public SelfServiceUnlockHandler(
            IBaseRequestValidator selfServiceUnlockRequestValidator,
            IBaseServiceProvider subjectServiceProvider,
            IBaseServiceProviderValidator selfServiceUnlockServiceProviderValidator,
            ICardServiceProviderFactory cardServiceProviderFactory,
            ICmsService cmsService,
            IPlatformService platformService
        )
        {
            _requestValidator = selfServiceUnlockRequestValidator;
            _serviceProvider = subjectServiceProvider;
            _serviceProviderValidator = selfServiceUnlockServiceProviderValidator;
            _cardServiceProviderFactory = cardServiceProviderFactory;
            _cmsService = cmsService;
            _platformService = platformService;
        }

        public DataResponse<CmsProcessStatus> HandleRequest()
        {
            // SelfUnlock is used here, where the other handlers pass Normal.
            SetupBackEndCmsData(BackEndOpType.SelfUnlock);

            ValidateRequest();

            CmsProcessStatus cmsProcessStatus =
                new CmsProcessStatus(ConstantStrings.INITIATING_SMARTCARD,
                                StatusType.INPROGRESS,
                                ConstantStrings.INITIALISE_UNLOCK_PROCESS);
            _callbackWrapper.SelfServiceClientUpdate(cmsProcessStatus);

            CmsProcessStatus deviceIndicator =
              new CmsProcessStatus(ConstantStrings.INITIATING_SMARTCARD,
                   StatusType.INPROGRESS,
                   "Get Smartcard Reader List");
            _callbackWrapper.SelfServiceClientUpdate(deviceIndicator);

            bool getCert = true;
            GetCardInfo(getCert);
            ValidateCards();

            // LogServerSideMessage is switched on only once the cards have passed validation,
            // right before the unlock.
            LogServerSideMessage = true;
            UnlockCard();

            CmsProcessStatus returnedCmsProcessStatus =
               new CmsProcessStatus(ConstantStrings.UNLOCK_SMART_CARD,
                               StatusType.SUCCESS,
                               "Unlock Completed Successfully");

            return ResponseBuilder.GetResponse(true, returnedCmsProcessStatus);
        }

        private void UnlockCard()
        {
            Logger.Info("Self service unlock starting");

            var encodedAuthCert = string.Empty;

            _subjectCardService = _serviceProvider.GetSubjectCardService();

            // Null certificate bytes are rejected with ERR1004 before any encoding or parsing.
            byte[] authCert = _subjectCardService.Card.AuthCertBytes;

            // extra verification that I've got info from server that I expect
            if (authCert == null)
            {
                throw new CmsProcessException(new CmsProcessStatus(ConstantStrings.INITIATING_SMARTCARD,
                    StatusType.ERROR, ConstantStrings.ERR1004));
            }

            // Encode certificate for CMS data
            encodedAuthCert = Convert.ToBase64String(authCert);
            // ToBase64String returns "" for a zero-length array, so empty certificate bytes fail
            // here with ERR1004.
            if (encodedAuthCert == null || encodedAuthCert == string.Empty)
            {
                throw new CmsProcessException(new CmsProcessStatus(ConstantStrings.INITIATING_SMARTCARD,
                    StatusType.ERROR, ConstantStrings.ERR1004));
            }

            // Check certifiate is verified and matches known certificates of authority
            using X509Certificate2 certificate = new X509Certificate2(authCert);
            // Parsing and checking come before the CMS lookup, so a card whose certificate fails
            // the checker never reaches the database call.
            SelfServiceCertificateChecker.VerifyCertificate(certificate);

            // Get and set certificate serial number - used for ViewSmartcard and other requests        
            var smartcardCertificateSerialNumber = certificate.GetSerialNumberString().ToLower();
            // GetSerialNumberString returns the serial number as hex, and ToLower normalises its
            // letters, so "0A1B" becomes "0a1b". The value is stored on the CMS service before
            // GetSmartCardDevice is called.
            _cmsService.CertSerialNumber = smartcardCertificateSerialNumber;

            // Check subject card is in database
            // and has proper SoPin to use for PUK unblock
            DataResponse<CardDetails> cardDetailsResponse = _cmsService.GetSmartCardDevice(_subjectCardService.Card.Uuid, _subjectCardService.Card.SerialNumber, _subjectCardService.Card.ATR, true, null);

            // The lookup passes the card's Uuid, SerialNumber and ATR. A null response or
            // IsSuccess false fails with ERR1009.
            if (!cardDetailsResponse?.IsSuccess ?? true)
            {
                // CMS lookup failure
                Logger.Info("Subject card database check when trying to get SoPin failed");

                throw new CmsProcessException(new CmsProcessStatus(ConstantStrings.UNLOCK_SMART_CARD,
                    StatusType.ERROR, ConstantStrings.ERR1009));
            }

            // A successful response still fails with ERR1009 when Data is null or
            // SmartCardDevicesId is 0.
            if ((cardDetailsResponse.Data?.SmartCardDevicesId ?? 0) == 0)
            {
                // CMS lookup success with no data
                Logger.Info("Subject card database check when trying to get SoPin failed.  SmartCardDevicesId is not valid.");

                throw new CmsProcessException(new CmsProcessStatus(ConstantStrings.UNLOCK_SMART_CARD,
                    StatusType.ERROR, ConstantStrings.ERR1009));
            }

            // Unlock PIN
            Logger.Info("Data successfully retrieved about subject card from database including SoPin.");

            // The fetched details replace the card's CardDetails before the SoPin is read from
            // them.
            _subjectCardService.Card.CardDetails = cardDetailsResponse.Data;

            var soPin = _subjectCardService.Card.CardDetails.SoPin;
            // puk holds the request's NewUserPin and is passed as the second argument of both
            // unblock calls.
            var puk = CentralData.CentralData.Request.NewUserPin;

            // A null or empty SoPin stops the unlock with ERR1009, the same message as the lookup
            // failures.
            if (string.IsNullOrEmpty(soPin))
            {
                Logger.Info("SoPin has not been successfullly retrieved from database.");
                throw new CmsProcessException(new CmsProcessStatus(ConstantStrings.UNLOCK_SMART_CARD,
                    StatusType.ERROR, ConstantStrings.ERR1009));
            }

            Response result = null;

            // Check card type
            if (_subjectCardService.Card.Type == CardType.PIV)
            {
                // For PIV cards, the SoPin is Base64-decoded and the new PIN is ASCII-encoded, so
                // "1234" becomes the four bytes 0x31 0x32 0x33 0x34. An SoPin that is not valid
                // Base64 throws FormatException rather than a CmsProcessException.
                byte[] soPinBytes = Convert.FromBase64String(soPin);
                byte[] pukBytes = System.Text.Encoding.ASCII.GetBytes(puk);

                // PIV cards take these byte arrays. Every other card type goes to UnblockUserPin
                // with the SoPin and the new PIN as strings.
                result = _subjectCardService.UnblockPivUserPin(soPinBytes, pukBytes);
            }
            else
            {
                // Attempt unblock
                result = _subjectCardService.UnblockUserPin(soPin, puk);
            }

            // Call finished
            if (!result?.IsSuccess ?? true)
            {
                // A null result or IsSuccess false from either branch reaches here and fails with
                // ERR1010.
                Logger.Info("UnblockUserPin method call failed");

                throw new CmsProcessException(new CmsProcessStatus(ConstantStrings.UNLOCK_SMART_CARD,
                    StatusType.ERROR, ConstantStrings.ERR1010));
            }

            Logger.Info("Unlock Smartcard completed successfully");
        }

    }
}
