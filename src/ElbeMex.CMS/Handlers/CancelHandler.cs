/*
 * Cancels a subject smart card from start to finish. HandleRequest sets up the back-end data,
 * validates the request and cards, turns off retries and then runs Handle, which does every card
 * and database step in a fixed order. Handle loads the card record and its current SO PIN, marks
 * the card cancelled, replaces the SO PIN with the factory one and resets the user PIN. It then
 * wipes the card, marks its certificates deleted and writes the final card record and status.
 * Progress goes to the client through _callbackWrapper, and a failure ends the run with a
 * CmsProcessException; the three card-write failures first pass through RevokeCard, which submits
 * a remote cancel before it throws.
 */
using CentralData;
using ExternalServices;
using ExternalServices.CardServices;
using ExternalServices.CMS;
using ExternalServices.Model.CmsData;
using ExternalServices.Model.Constants;
using ExternalServices.Model.Device;
using ExternalServices.Model.Exceptions;
using ExternalServices.Model.Responses;
using ExternalServices.Model.Types;
using ExternalServices.PlatformServices;
using ExternalServices.Utility;
using ElbeMex.CMS.RequestValidation;
using ElbeMex.CMS.ServiceProvider;
using ElbeMex.CMS.ServiceProviderValidation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace ElbeMex.CMS.Handlers
{
    public class CancelHandler : BaseCmsProcessHandler
    {
        /// <summary>
        /// Set at the start of Handle and read by RevokeCard for the card serial number, so
        /// RevokeCard can only run after Handle has assigned it.
        /// </summary>
        private CardService _subjectCardService;

        /// <summary>
        /// Stores the injected collaborators in the fields inherited from the base handler, for the
        /// base-class validation steps and for Handle.
        /// </summary>
        public CancelHandler(IBaseRequestValidator cancelRequestValidator,
            IBaseServiceProvider raAndSubjectServiceProvider,
            IBaseServiceProviderValidator raAndSubjectForCertOpsServiceProviderValidator,
            ICardServiceProviderFactory cardServiceProviderFactory,
            ICmsService cmsService, 
            IPlatformService platformService)
        {
            _requestValidator = cancelRequestValidator;
            _serviceProvider = raAndSubjectServiceProvider;
            _serviceProviderValidator = raAndSubjectForCertOpsServiceProviderValidator;
            _cardServiceProviderFactory = cardServiceProviderFactory;
            _cmsService = cmsService;
            _platformService = platformService;
        }

        /// <summary>
        /// Builds the success response only when no step threw; a CmsProcessException from
        /// validation or from Handle reaches the caller unchanged.
        /// </summary>
        public DataResponse<CmsProcessStatus> HandleRequest()
        {
            SetupBackEndCmsData(BackEndOpType.CancelCard);

            CmsProcessStatus status = new CmsProcessStatus(ConstantStrings.INITIATING_SMARTCARD, StatusType.INPROGRESS, ConstantStrings.INF1014_MESSAGE);
            _callbackWrapper.ClientUpdate(status);
            
            ValidateRequest();

            var checkUuid = false;
            GetCardInfo(checkUuid);

            ValidateCards();

            status = new CmsProcessStatus(ConstantStrings.INITIATING_SMARTCARD, StatusType.INPROGRESS, ConstantStrings.INF1014_MESSAGE);
            _callbackWrapper.ClientUpdate(status);

            // Writes false under retryAllowed in the shared hub state, whether the key is new or
            // already present, before any card or database change begins.
            CmsHub.RetryStateData.AddOrUpdate("retryAllowed", false, (key, oldValue) => false);

            LogServerSideMessage = true;

            Handle();

            var result = new CmsProcessStatus(ConstantStrings.PROCESS_DONE, StatusType.SUCCESS, ConstantStrings.INF1009_MESSAGE);
            return ResponseBuilder.GetResponse(true, result);
        }

        private void Handle()
        {
            IBaseServiceProvider raAndSubjectServiceProvider = _serviceProvider;

            Logger.Info("\n * ********************** Cancel - HandleRequest - Start *********************** \n");

            var raCentralDataConnStatus = new CmsProcessStatus(ConstantStrings.DELETE_ALL, StatusType.INPROGRESS, ConstantStrings.DELETE_ALL_MSG);
            _callbackWrapper.ClientUpdate(raCentralDataConnStatus);

            _subjectCardService = raAndSubjectServiceProvider.GetSubjectCardService();

            // Reads the subject card's database record by serial number and ATR; a null response
            // counts as failure through the null-conditional check. The record is required because
            // it holds the current SO PIN used below.
            var cardDetailsResponse = _cmsService.GetSmartCardDevice(null,_subjectCardService.Card.SerialNumber, _subjectCardService.Card.ATR, true, null);

            if (!(cardDetailsResponse?.IsSuccess ?? false))
            {
                //Unable to complete cancellation as subject card has not been initialised.

                Logger.Info("Subject card database check when trying to get SoPin failed");

                //No need to retry since the subject card has not been initialised due to database failure
                throw new CmsProcessException(new CmsProcessStatus(ConstantStrings.DELETE_ALL, StatusType.ERROR, ConstantStrings.ERR5022_MESSAGE));
            }

            Logger.Info("CancelHandler - data successfully retrieved about subject card from database including SoPin.");

            // Stored on the card object so the later steps, including the final
            // UpdateSmartCardDeviceOne call, use these same details.
            _subjectCardService.Card.CardDetails = cardDetailsResponse.Data;

            Logger.Info("UpdateSmartcardStatus");

            // The first status write marks the card cancelled through TransStatusId against the
            // subject UUID, before anything on the card itself changes; the closing write at the
            // end of Handle sets StatusId instead.
            var updateStatus = new CardStatus()
            {
                Uuid = CentralData.CentralData.Request.SubjectUuid,
                SerialNo = _subjectCardService.Card.SerialNumber,
                TransStatusId = Constants.SMART_CARD_CANCELLED
            };            

            if (!(_cmsService.UpdateSmartCardDeviceStatus(updateStatus)?.IsSuccess ?? false))
            {
                throw new CmsProcessException(new CmsProcessStatus(ConstantStrings.DELETE_ALL, StatusType.ERROR, ConstantStrings.UPDATE_SMARTCARD_DEVICE_STATUS_ERROR));
            }

            var updatedStatus = new CmsProcessStatus(ConstantStrings.DELETE_ALL, StatusType.INPROGRESS, ConstantStrings.INF1015_MESSAGE);
            _callbackWrapper.ClientUpdate(updatedStatus);


            // Set SoPin on subject card

            string oldSoPin = _subjectCardService.Card.CardDetails.SoPin;
            string newSoPin = string.Empty;
            string userPin = string.Empty;

            // The details sent to GetFactorySoPin carry the card context and the subject UUID,
            // with SoPin set to null; the response's InitialSoPin becomes the new SO PIN.
            var cardDetails = _subjectCardService.Card.CardDetails;
            cardDetails.CardContext = _subjectCardService.Card.Context;
            cardDetails.SoPin = null;
            cardDetails.Uuid = CentralData.CentralData.Request.SubjectUuid;

            var sopinResponse = _cmsService.GetFactorySoPin(cardDetails);
            if (!(sopinResponse?.IsSuccess ?? false))
            {
                throw new CmsProcessException(new CmsProcessStatus(ConstantStrings.DELETE_ALL, StatusType.ERROR,
                    ConstantStrings.ERR1009));
            }

            newSoPin = sopinResponse.Data.InitialSoPin;

            // PIV cards get a new random eight-digit user PIN, and other cards go back to the
            // factory user PIN held on the card object. The same value is used later to unblock
            // the user PIN and to format the card.
            if (_subjectCardService.Card.Type == CardType.PIV)
            {
                //Generate new random PIN between 0 and 99999999 and pad to 8 digits
                //Generate userPin
                userPin = GenerateRandomPin();
            }
            else //Nexus cards
            {
                //factory userPin
                userPin = _subjectCardService.Card.factory_user_pin;
            }

            Logger.Info("About to set SO Pin on subject card.");

            Response response = null;

            if (_subjectCardService.Card.Type == CardType.PIV)
            {
                //convert the base64 to bytes and provide to card write card management key
                byte[] oldAdminKey = Convert.FromBase64String(oldSoPin);
                // For PIV, the SO PIN values are Base64 strings decoded into raw management-key
                // bytes; a null or non-Base64 string throws from Convert here instead of producing
                // a CmsProcessException.
                byte[] newAdminKey = Convert.FromBase64String(newSoPin);

                response = _subjectCardService.ChangePivAdminPin(oldAdminKey, newAdminKey);
            }
            else
            {
                response = _subjectCardService.ChangeAdminPin(oldSoPin, newSoPin);
            }

            // RevokeCard always throws, so after a failure control never reaches the success log
            // below; a null response also counts as failure.
            if (!(response?.IsSuccess ?? false))
            {
                Logger.Info("Failed to set admin pin.");

                //Revoke all certificates calling submit remote cancel
                RevokeCard(RevocationReason.ADMINPIN);
            }

            Logger.Info("Subject card SO pin set successfully");

            var sopinStatus = new CmsProcessStatus(ConstantStrings.DELETE_ALL, StatusType.INPROGRESS, ConstantStrings.INF1002_MESSAGE);
            _callbackWrapper.ClientUpdate(sopinStatus);

            Logger.Info("Setting subject card user pin");
            
            var unblockUserStatus = new CmsProcessStatus(ConstantStrings.DELETE_ALL, StatusType.INPROGRESS, ConstantStrings.INF1016_MESSAGE);
            _callbackWrapper.ClientUpdate(unblockUserStatus);


            response = null;

            if (_subjectCardService.Card.Type == CardType.PIV)
            {
                //convert the base64 to bytes and provide to card write card management key
                byte[] adminKey = Convert.FromBase64String(newSoPin);
                // The digits are ASCII-encoded, so an eight-digit PIN becomes eight bytes; the new
                // SO PIN, now on the card, is the admin key that authorises the unblock.
                byte[] userPinByte = System.Text.Encoding.ASCII.GetBytes(userPin);

                response = _subjectCardService.UnblockPivUserPin(adminKey, userPinByte);
            }
            else
            {
                response = _subjectCardService.UnblockUserPin(newSoPin, userPin);
            }

            if (!(response?.IsSuccess ?? false))
            {
                Logger.Info("UnblockUserPin method call failed");

                //Revoke all certificates calling submit remote cancel
                RevokeCard(RevocationReason.USERPIN);
            }

            Logger.Info("Subject card user pin set successfully");

            var userPinSetStatus = new CmsProcessStatus(ConstantStrings.DELETE_ALL, StatusType.INPROGRESS, ConstantStrings.INF1003_MESSAGE);
            _callbackWrapper.ClientUpdate(userPinSetStatus);

            var deleteSmartCardObjStatus = new CmsProcessStatus(ConstantStrings.DELETE_ALL, StatusType.INPROGRESS, ConstantStrings.DELETE_ALL_MSG);
            _callbackWrapper.ClientUpdate(deleteSmartCardObjStatus);

            Logger.Info("About to delete all objects from smartcard.");

            // Formatting uses the user PIN set just above, so it must come after the unblock step;
            // a failure here revokes and throws in the same way as the PIN steps.
            if (!(_subjectCardService.FormatCard(userPin)?.IsSuccess ?? false))
            {
                Logger.Info("Deleting all objects from the card failed");

                //Revoke all certificates calling submit remote cancel
                RevokeCard(RevocationReason.DELETEALL);
            }

            Logger.Info("Delete all objects from smartcard completed successfully.");

            var deleteSmartCard = new CmsProcessStatus(ConstantStrings.DELETE_ALL, StatusType.INPROGRESS, ConstantStrings.DELETE_ALL_SMARTCARD_MSG);
            _callbackWrapper.ClientUpdate(deleteSmartCard);


            // Looks up certificates by card serial and subject UUID. The null-conditional chain
            // below sends a failed call into the empty-list branch instead of throwing.
            var getCertDetailsResponse = _cmsService.GetCertificateDetails(_subjectCardService.Card.SerialNumber, CentralData.CentralData.Request.SubjectUuid, null);

            if (!(getCertDetailsResponse?.IsSuccess ?? false))
            {
                //Don't want to stop the cancel process since the finishing function, UpdateSmartCardDeviceOne, will still set the certcollstatus =3
                Logger.Info("GetCertificateDetails method call failed.  Continuing with the cancel process.");
            }

            List<CertificateInfo> certificateList = getCertDetailsResponse?.Data?.CertificateList;

            if ((certificateList?.Count ?? 0) == 0)
            {
                //Don't want to stop the cancel process since the finishing function, UpdateSmartCardDeviceOne, will still set the certcollstatus =3
                Logger.Info("GetCertificateDetails method call didn't return any data.  Continuing with the cancel process.");
            }
            else
            {
                // Each certificate record is marked as removed from the card, with its key
                // container deleted, and written back one at a time. A failed write is only
                // logged, and the loop goes on to the next certificate.
                foreach (CertificateInfo certInfo in certificateList)
                {
                    certInfo.CollectedStatus = Constants.CERT_DELETED_FROM_SMARTCARD;
                    certInfo.KeyContainerStatus = Constants.CONTAINER_DELETED;

                    Response updateStatusResponse = _cmsService.UpdateCertCollectionStatus(certInfo);

                    if (!(updateStatusResponse?.IsSuccess ?? false))
                    {
                        //We're not going to fail the cancel because of this
                        Logger.Info("UpdateCertCollectionStatus method call failed.  Continuing with the cancel process.");
                    }
                }
            }

            var finalizeStatus = new CmsProcessStatus(ConstantStrings.FINALISING_CERTIFICATES, StatusType.INPROGRESS, ConstantStrings.FINL_SMARTCARD_MSG);
            _callbackWrapper.ClientUpdate(finalizeStatus);

            // The final record drops the SO PIN. For PIV only, it stores the new SO PIN as
            // FactorySoPin and the type as PIV; other card types have FactorySoPin cleared.
            var subjectCardDetails = _subjectCardService.Card.CardDetails;
            subjectCardDetails.SoPin = null;
            subjectCardDetails.Uuid = CentralData.CentralData.Request.SubjectUuid;

            if (_subjectCardService.Card.Type == CardType.PIV)
            {
                subjectCardDetails.SmartCardType = "PIV";
                subjectCardDetails.FactorySoPin = newSoPin;
            }
            else
            {
                subjectCardDetails.FactorySoPin = null;
            }

            // A failure here throws after the card has already been wiped and its PINs changed, so
            // the card and its database record can end up out of step.
            if (!(_cmsService.UpdateSmartCardDeviceOne(subjectCardDetails)?.IsSuccess ?? false))
            {
                Logger.Info("Failed to update details for subject card in the database.");
                throw new CmsProcessException(new CmsProcessStatus(ConstantStrings.FINALISING_CERTIFICATES, StatusType.ERROR, ConstantStrings.ERR5022_MESSAGE));
            }

            var completeCancelStatus = new CmsProcessStatus(ConstantStrings.FINALISING_CERTIFICATES, StatusType.INPROGRESS, ConstantStrings.FINL_SMARTCARD_MSG);
            _callbackWrapper.ClientUpdate(completeCancelStatus);

            Logger.Info("UpdateSmartcardStatus");

            // The closing status write is keyed by serial number, with the constant STRING_ZERO in
            // place of the subject UUID. It carries StatusId and a cancellation reason rather than
            // the TransStatusId set at the start.
            var updateSmCardStatus = new CardStatus()
            {
                Uuid = ConstantStrings.STRING_ZERO,
                SerialNo = _subjectCardService.Card.SerialNumber,
                StatusId = Constants.SMART_CARD_CANCELLED,
                Reason = ConstantStrings.SMARTCARD_CANCELLED
            };

            if (!(_cmsService.UpdateSmartCardDeviceStatus(updateSmCardStatus)?.IsSuccess ?? false))
            {
                throw new CmsProcessException(new CmsProcessStatus(ConstantStrings.FINALISING_CERTIFICATES, StatusType.ERROR, ConstantStrings.ERR5011_MESSAGE));
            }

            Logger.Info("Cancel - HandleRequest completed successfully.");
        }

        /// <summary>
        /// Returns a uniformly distributed eight-digit PIN by rejection sampling. limit is
        /// uint.MaxValue minus its remainder modulo range: 4294967295 % 100000000 = 94967295, so
        /// limit = 4200000000, which is exactly 42 whole blocks of 100000000. Draws at or above
        /// limit are discarded, so value % range lands on each of 0 to 99999999 equally often. A
        /// kept draw of 123 gives "00000123" through the D8 format.
        /// </summary>
        private static string GenerateRandomPin()
        {
            const uint range = 100000000;
            const uint limit = uint.MaxValue - (uint.MaxValue % range);

            using (var rng = new RNGCryptoServiceProvider())
            {
                var bytes = new byte[4];
                uint value;
                do
                {
                    rng.GetBytes(bytes);
                    value = BitConverter.ToUInt32(bytes, 0);
                } while (value >= limit);

                return (value % range).ToString("D8");
            }
        }
        
        /// <summary>
        /// Submits a remote cancel for the card and then always throws. The message depends on
        /// whether that submission succeeded and on which step failed: ERR5038 to ERR5040 when the
        /// remote cancel also failed, and ERR5041 to ERR5043 when it went through.
        /// </summary>
        private void RevokeCard(RevocationReason reason)
        {
            Logger.Info("Revoking all certificates calling submit remote cancel");

            CmsProcessStatus revokeStatus;

            if (!(_cmsService.SubmitRemoteCancel(_subjectCardService.Card.SerialNumber, CentralData.CentralData.Request.SubjectUuid)?.IsSuccess ?? false))
            {
                if (reason == RevocationReason.ADMINPIN)
                {
                    revokeStatus = new CmsProcessStatus(ConstantStrings.DELETE_ALL, StatusType.ERROR, ConstantStrings.ERR5038_MESSAGE);
                }
                else if (reason == RevocationReason.USERPIN)
                {
                    revokeStatus = new CmsProcessStatus(ConstantStrings.DELETE_ALL, StatusType.ERROR, ConstantStrings.ERR5039_MESSAGE);
                }
                else
                {
                    revokeStatus = new CmsProcessStatus(ConstantStrings.DELETE_ALL, StatusType.ERROR, ConstantStrings.ERR5040_MESSAGE);
                }
            }
            else if (reason == RevocationReason.ADMINPIN)
            {
                revokeStatus = new CmsProcessStatus(ConstantStrings.DELETE_ALL, StatusType.ERROR, ConstantStrings.ERR5041_MESSAGE);
            }
            else if (reason == RevocationReason.USERPIN)
            {
                revokeStatus = new CmsProcessStatus(ConstantStrings.DELETE_ALL, StatusType.ERROR, ConstantStrings.ERR5042_MESSAGE);
            }
            else
            {
                revokeStatus = new CmsProcessStatus(ConstantStrings.DELETE_ALL, StatusType.ERROR, ConstantStrings.ERR5043_MESSAGE);
            }

            throw new CmsProcessException(revokeStatus);
        }
    }
}
