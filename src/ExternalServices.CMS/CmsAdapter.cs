/*
 * Translates smart card lifecycle operations into requests for a CMS back end through an ICms
 * client, decodes the JSON replies with an ICmsSerializer and wraps each outcome in a Response or
 * DataResponse. SetupCmsData must run first. It fills the client's session properties and builds
 * the shared ContextInfo that every later request carries. Each operation then stamps a device id
 * onto that context from the card serial number, attaches the context to a request object and
 * sends it under a service name. It judges success from the decoded reply. Some operations change
 * the context's Operation for one send and restore it afterwards.
 */
using CentralData;
using CrossCutter;
using ExternalServices.Model.CmsData;
using ExternalServices.Model.Constants;
using ExternalServices.Model.Device;
using ExternalServices.Model.Exceptions;
using ExternalServices.Model.Certificates;
using ExternalServices.Model.Responses;
using ExternalServices.Model.Types;
using NLog;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Constants = ExternalServices.Model.Constants.Constants;

namespace ExternalServices.CMS
{
    /// <summary>
    /// Class <c>CmsAdapter</c> is used to adapt the integration with the CMS
    /// </summary>
    public class CmsAdapter : ICmsAdapter
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// CMS client whose session properties (user id, SSO ticket, session id, serial numbers,
        /// self-unlock flag) are overwritten by SetupCmsData and kept for all later calls on this
        /// adapter.
        /// </summary>
        private readonly ICms _cms;
        /// <summary>
        /// Supplies the key material used by GetSmartCardDevice: the first element is sent as
        /// PublicKey and the second is passed to Decrypt for the returned SoPin.
        /// </summary>
        private readonly ICryptUtility _cryptUtility;
        private readonly ICmsSerializer _serializer;
        /// <summary>
        /// Timestamp fixed at construction in yyyyMMddHHmmss form (14 digits) from local time, so
        /// every DeviceId built by this instance shares the same prefix no matter when the call is
        /// made.
        /// </summary>
        private readonly string _currentDate;
        /// <summary>
        /// Shared, mutable context attached to each request. It is null until SetupCmsData runs, so
        /// any operation called earlier throws a NullReferenceException when the device id is set.
        /// </summary>
        private ContextInfo _contextInfo;

        /// <summary>
        /// Initializes a new instance of the <see cref="CmsAdapter"/> class.
        /// </summary>
        /// <param name="cms">Cms Http client</param>
        /// <param name="crypt">Cryptographic utility</param>
        /// <param name="serializer">CmsSerializer</param>
        public CmsAdapter(ICms cms, ICryptUtility crypt, ICmsSerializer serializer)
        {
            _cms = cms;
            _cryptUtility = crypt;
            _serializer = serializer;
            _currentDate = DateTime.Now.ToString("yyyyMMddHHmmss");
        }

        /// <summary>
        /// Setup cms data
        /// </summary>
        /// <param name="backEndOpType">Backend operations</param>
        public void SetupCmsData(BackEndOpType backEndOpType)
        {
            // set up the data that always remains constant when talking to the CMS
            if ( backEndOpType == BackEndOpType.SelfUnlock )
            {
                // In self-service unlock the CMS user is the card's subject rather than an
                // operator, and no SSO ticket is sent.
                _cms.SelfServiceUnlock = true;
                _cms.CodeBase = CentralData.CentralData.Request.CodeBase;
                _cms.SessionId = CentralData.CentralData.Request.SessionId;
                _cms.CmsUserId = CentralData.CentralData.Request.SubjectUuid;
                // Unlike the other branch, CertSerialNumber is not cleared here, so a value set
                // earlier on the client is kept.
                _cms.CardSerialNumber = CentralData.CentralData.Request.SubjectCardSerialNo;
                _cms.SsoTicket = null;

                // The subject uuid fills both the RAUUID and SUBJECTUUID entries because the
                // subject acts on their own card; the session id is passed without the JSESSION_ID
                // prefix used in the operator branch.
                _contextInfo = new ContextInfo
                {
                    ModuleName = ConstantStrings.SELFSERVICE_CMS_MODULE,
                    Operation = CentralData.CentralData.Request.LifeCycleId,
                    SsoTicket = null,
                    RequestId = CentralData.CentralData.Request.IamRequestNum,
                    SessionId = CentralData.CentralData.Request.SessionId,
                    UserRoleDN = null,
                    EventData = new Dictionary<string, string>
                    {
                        { ConstantStrings.RAUUID,  CentralData.CentralData.Request.SubjectUuid },
                        { ConstantStrings.SUBJECTUUID, CentralData.CentralData.Request.SubjectUuid },
                        { ConstantStrings.SOPIN, ConstantStrings.RETRIEVE_SOPIN },
                        { ConstantStrings.REQUESTTYPE, ConstantStrings.UNLOCK_SELF_SERVICE }
                    }
                };
            }
            else
            {
                // Operator-driven operations clear both serial numbers, so CertSerialNumber must
                // be set through the setter after this call, not before.
                _cms.SelfServiceUnlock = false;
                _cms.CardSerialNumber = null;
                _cms.CertSerialNumber = null;
                _cms.CodeBase = CentralData.CentralData.Request.CodeBase;
                // Here the acting user's uuid, not the subject's, identifies the CMS user.
                _cms.CmsUserId = CentralData.CentralData.Request.UserUuid;
                _cms.SessionId = CentralData.CentralData.Request.SessionId;
                _cms.SsoTicket = CentralData.CentralData.Request.SsoTicket;

                // Operation defaults to the request's lifecycle id, and individual methods may
                // swap it for a single send. EventData is filled only for the three op types
                // below; any other type leaves it at the new object's default.
                _contextInfo = new ContextInfo
                {
                    ModuleName = ConstantStrings.CMS_MODULE,
                    Operation = CentralData.CentralData.Request.LifeCycleId,
                    SsoTicket = CentralData.CentralData.Request.SsoTicket,
                    RequestId = CentralData.CentralData.Request.IamRequestNum,
                    SessionId = ConstantStrings.JSESSION_ID + CentralData.CentralData.Request.SessionId,
                    UserRoleDN = CentralData.CentralData.Request.RaRoleDn,
                };

                if ( backEndOpType == BackEndOpType.IssuanceCard ) 
                {
                    // Issuance events are keyed by the subject uuid alone.
                    _contextInfo.EventData = new Dictionary<string, string>
                    {
                        { ConstantStrings.ISSUE_SMARTCARD, CentralData.CentralData.Request.SubjectUuid }
                    };
                }
                else if ( backEndOpType == BackEndOpType.RaUnlock )
                {
                    // For an operator unlock the operator's uuid is the RAUUID and the subject's
                    // uuid is recorded separately.
                    _contextInfo.EventData = new Dictionary<string, string>
                    {
                        { ConstantStrings.RAUUID,  CentralData.CentralData.Request.UserUuid },
                        { ConstantStrings.SUBJECTUUID, CentralData.CentralData.Request.SubjectUuid },
                        { ConstantStrings.SOPIN, ConstantStrings.RETRIEVED },
                        { ConstantStrings.REQUESTTYPE, ConstantStrings.UNLOCK_USER_PIN }
                    };
                }
                else if ( backEndOpType == BackEndOpType.CancelCard )
                {
                    // Card cancellation sends no event data.
                    _contextInfo.EventData = null;
                }
            }
        }   // end SetupCmsData method

        /// <summary>
        ///     Sets the CertSerialNumber.
        /// </summary>
        /// <value>
        ///     The CertSerialNumber.
        /// </value>
        public string CertSerialNumber
        {
            // Write-only pass-through to the client; a later SetupCmsData for a non-self-unlock
            // operation clears the value again.
            set { _cms.CertSerialNumber = value; }
        }

        /// <summary>
        ///     Sets the device id in information and serial number in the ContextInfo structure for operations needed during issuance
        /// </summary>
        /// <param name="serialNumber">The serial number of the card</param>
        private void SetContextInfoForIssuanceTypeOperations(string serialNumber)
        {
            // Every public operation calls this first, so DeviceId tracks the serial number of the
            // current request; self-service unlock sends no device id.
            if (_cms.SelfServiceUnlock)
            {
                _contextInfo.DeviceId = null;
            }
            else
            {
                // Example: serial ABC123 gives a DeviceId made of the 14-digit construction
                // timestamp followed by -ABC123.
                _contextInfo.DeviceId = _currentDate + "-" + serialNumber;
            }
        }

        /// <summary>
        ///     Gets a smart card device.
        /// </summary>
        /// <param name="uuid">The uuid.</param>
        /// <param name="serialNumber">The serial number.</param>
        /// <param name="atr">The atr.</param>
        /// <param name="soPinRequired">True if Sopin needs to be returned</param>
        /// <param name="lifeCycleId">Name of life operation being performed</param>
        /// <returns>dataResponse</returns>
        public DataResponse<CardDetails> GetSmartCardDevice(string uuid, string serialNumber, string atr, bool soPinRequired, string lifeCycleId)
        {
            Logger.Debug("about to call GetSmartCardDevice back end method.  Serial number is: " + serialNumber);

            SetContextInfoForIssuanceTypeOperations(serialNumber);
            Logger.Debug("Successfully set ContextInfo structure up.");

            CardDetails card = null;
            var response = new DataResponse<CardDetails> { IsSuccess = true };
            // A new key pair is generated on each call; its second element is needed later in this
            // method to decrypt the SoPin.
            var keyInfo = _cryptUtility.GenerateKeyInfo();

            CardDetails cardDetails;
            if (_cms.SelfServiceUnlock)
            {
                // Self-service requests omit the ATR and transaction start date. In both shapes
                // the public key is sent only when the SoPin is requested.
                cardDetails = new CardDetails()
                {
                    PublicKey = soPinRequired ? keyInfo[0] : null,
                    SerialNumber = serialNumber,
                    Uuid = uuid
                };
            }
            else
            {
                cardDetails = new CardDetails()
                {
                    AtrResponse = atr,
                    PublicKey = soPinRequired ? keyInfo[0] : null,
                    SerialNumber = serialNumber,
                    TransStatusStartDate = DateTime.UtcNow,
                    Uuid = uuid
                };
            }

            // Operation is saved here and restored right after the send, so a lifeCycleId override
            // applies to this request only and later calls again see the value from SetupCmsData.
            var operationTmp = _contextInfo.Operation;
            cardDetails.ContextInfo = _contextInfo;
            if (lifeCycleId != null)
            {
                cardDetails.ContextInfo.Operation = lifeCycleId;
            }

            var jsonResponse = _cms.SendData(cardDetails, ConstantStrings.GET_SMARTCARD_DEVICE);
            _contextInfo.Operation = operationTmp;
            // A null or empty reply leaves card null and is reported as a failure below.
            if ( jsonResponse != null && !jsonResponse.Equals("") )
            {
                // Every square bracket is removed, so a reply wrapped as a one-element array such
                // as [{...}] becomes the bare object {...}, and an empty array [] becomes an empty
                // string.
                jsonResponse = jsonResponse.Replace("[", "").Replace("]", "");
                // An emptied array or the STRING_ZERO reply returns early with IsSuccess true and
                // Data null, unlike the null-reply case, which reports failure.
                if ( jsonResponse.Equals("") || jsonResponse.Equals(ConstantStrings.STRING_ZERO) )
                {
                    return response;
                }

                card = _serializer.DeserializeCmsResponse<CardDetails>(jsonResponse);

                if (soPinRequired && card != null)
                {
                    // The SoPin arrives in the form produced for the public key sent above and is
                    // replaced in place with the output of Decrypt.
                    card.SoPin = _cryptUtility.Decrypt(card.SoPin, keyInfo[1]);
                }
            }  
            // A null deserializer result counts as failure; Data is set only on success.
            if (card == null)
            {
                response.IsSuccess = false;
                Logger.Info("Error: GetSmartCardDevice back end method failed.  null response.");
            }
            else
            {
                response.Data = card;
            }
            
            return response;
        }   // end GetSmartCardDevice method

        /// <summary>
        ///     Gets a smart card device sdw.
        /// </summary>
        /// <param name="serialNumber">The serial number.</param>
        /// <returns>dataResponse</returns>
        public DataResponse<CardDetails> GetSmartCardDeviceSdw(string serialNumber)
        {
            Logger.Info("about to call GetSmartCardDeviceSdw back end method.");

            SetContextInfoForIssuanceTypeOperations(serialNumber);

            CardDetails card = null;
            var response = new DataResponse<CardDetails> { IsSuccess = true };

            var cardDetails = new CardDetails() 
            {
                SerialNumber = serialNumber
            };

            cardDetails.ContextInfo = _contextInfo;

            // No reply checks are made here: IsSuccess stays true and Data holds whatever the
            // serializer returns, including null.
            var jsonResponse = _cms.SendData(cardDetails, ConstantStrings.GET_SMARTCARD_DEVICE_SDW);
            card = _serializer.DeserializeCmsResponse<CardDetails>(jsonResponse);

            response.Data = card;
            return response;
        }   // end GetSmartCardDeviceSdw method

        /// <summary>
        ///     Saves a smart card device.
        /// </summary>
        /// <param name="request">The card.</param>
        /// <returns>dataResponse</returns>
        public DataResponse<CardDetails> SaveSmartCardDevice(CardDetails request)
        {
            Logger.Debug("about to call SaveSmartCardDevice back end method.");
            
            SetContextInfoForIssuanceTypeOperations(request.SerialNumber);

            CardDetails card = null;
            var response = new DataResponse<CardDetails> { IsSuccess = true };

            request.ContextInfo = _contextInfo;
            var jsonResponse = _cms.SendData(request, ConstantStrings.SAVE_SMARTCARD_DEVICE);

            // As in GetSmartCardDeviceSdw, success is not judged here; callers must inspect Data
            // themselves.
            card = _serializer.DeserializeCmsResponse<CardDetails>(jsonResponse);

            response.Data = card;
            return response;
        }   // end SaveSmartCardDevice method

        /// <summary>
        ///     Updates smart card device.
        /// </summary>
        /// <param name="request">The card.</param>
        /// <returns>response</returns>
        public Response UpdateSmartCardDeviceOne(CardDetails request)
        {
            Logger.Debug("about to call UpdateSmartCardDevice back end method for user : " + request.Uuid);

            SetContextInfoForIssuanceTypeOperations(request.SerialNumber);

            CardDetails card = null;
            var response = new Response { IsSuccess = true };

            // The caller's request object is changed: its ContextInfo is replaced with the
            // adapter's shared context.
            request.ContextInfo = _contextInfo;
            var jsonResponse = _cms.SendData(request, ConstantStrings.UPDATE_SMARTCARD_DEVICE);

            card = _serializer.DeserializeCmsResponse<CardDetails>(jsonResponse);

            // A null reply also fails this test, since null compared with 0 is not equal. Only an
            // explicit ErrorId of 0 counts as success, which is also why card is non-null in the
            // else branch.
            if ( card?.ErrorId != 0 )
            {
                Logger.Info("ERROR : UpdateSmartcardDevice failed for subjectSmartcard : " + card?.Uuid);
                response.IsSuccess = false;
            }
            else
            {
                Logger.Info("UpdateSmartcardDevice for subject smartcard successful for uuid : " + card.Uuid);
            }

            return response;
        }   // end UpdateSmartCardDeviceOne method


        /// <summary>
        ///     Updates smart card device.
        /// </summary>
        /// <param name="request">The card.</param>
        /// <returns>response</returns>
        public Response UpdateSmartCardDeviceTwo(CardDetails request)
        {
            Logger.Debug("about to call UpdateSmartCardDeviceTwo back end method for user : " + request.Uuid);

            SetContextInfoForIssuanceTypeOperations(request.SerialNumber);

            var operationTmp = _contextInfo.Operation;
            // This update is sent under the CANCEL lifecycle id whatever operation SetupCmsData
            // recorded; the previous value is restored after the send.
            _contextInfo.Operation = LifeCycleIds.CANCEL;

            var response = new Response { IsSuccess = true };

            request.ContextInfo = _contextInfo;
            var jsonResponse = _cms.SendData(request, ConstantStrings.UPDATE_SMARTCARD_DEVICE);

            // Success is judged only by a non-null reply; the reply's content is neither
            // deserialized nor inspected.
            if ( jsonResponse == null )
            {
                Logger.Info("ERROR : UpdateSmartCardDeviceTwo back end method call failed.");
                response.IsSuccess = false;
            }
            else
            {
                Logger.Info("UpdateSmartCardDeviceTwo back end method call successful.");
            }

            _contextInfo.Operation = operationTmp;

            return response;
        }   // end UpdateSmartCardDeviceTwo method

        /// <summary>
        ///     Updates the smart card device status.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <returns>The response.</returns>
        public Response UpdateSmartCardDeviceStatus(CardStatus request)
        {
            Logger.Debug("about to call UpdateSmartCardDeviceStatus back end method for user : " + request.Uuid);

            SetContextInfoForIssuanceTypeOperations(request.SerialNo);

            CardDetails card = null;
            var response = new Response { IsSuccess = true };

            request.ContextInfo = _contextInfo;
            var jsonResponse = _cms.SendData(request, ConstantStrings.UPDATE_SMARTCARD_DEVICE_STATUS);
            card = _serializer.DeserializeCmsResponse<CardDetails>(jsonResponse);

            // Same rule as UpdateSmartCardDeviceOne: a null reply or a nonzero ErrorId is a
            // failure.
            if (card?.ErrorId != 0)
            {
                Logger.Info("UpdateSmartCardDeviceStatus failed for uuid: " + card?.Uuid);
                response.IsSuccess = false;
            }
            else
            {
                Logger.Info("UpdateSmartcardDeviceStatus successful for uuid : " + card.Uuid);
            }

            return response;
        }   // end UpdateSmartCardDeviceStatus method

        /// <summary>
        ///     Submits a Csr.
        /// </summary>
        /// <param name="csrWrapper">The csr wrapper.</param>
        /// <param name="card">The card.</param>
        /// <returns>dataResponse</returns>
        public DataResponse<CsrWrapper> SubmitCsr(CsrWrapper csrWrapper, Card card)
        {
            Logger.Debug("about to call SubmitCsr");
            // A null card throws here before any request is built.
            SetContextInfoForIssuanceTypeOperations(card.SerialNumber);

            // Data is the caller's own CsrWrapper. It is updated in place with the sequence number
            // on success and returned unchanged on failure.
            var response = new DataResponse<CsrWrapper> { IsSuccess = true, Data = csrWrapper };
            var csrBytes = Encoding.Default.GetBytes(csrWrapper.Csr);

            string appletType = null;
            // An applet type equal to the Unknown enum name is sent as null; any other value is
            // upper-cased with the invariant culture, e.g. abc becomes ABC.
            if(csrWrapper.AppletType != AppletType.Unknown.ToString())
            {
                appletType = csrWrapper.AppletType.ToUpper(CultureInfo.InvariantCulture);
            }

            var csrRequest = new CsrRequest
            {
                AppletType = appletType,
                CaName = csrWrapper.CaName,
                CardProfileId = Constants.CARD_PROFILE_ID,
                Csr = csrBytes,
                DeviceSerialNo = card.SerialNumber,
                DeviceType = card.cardType,
                KeyContainerName = csrWrapper.KeyContainerName,
                Uuid = csrWrapper.SubjectUuid
            };

            // The shared context is attached after construction, once
            // SetContextInfoForIssuanceTypeOperations has refreshed its DeviceId from the card
            // serial.
            csrRequest.ContextInfo = _contextInfo;
            var jsonResponse = _cms.SendData(csrRequest, ConstantStrings.SUBMIT_CSR);
            var submitCsrResponse = _serializer.DeserializeCmsResponse<CsrResponse>(jsonResponse);
            // A missing sequence number marks failure, whether it comes from a null reply or an
            // absent field; otherwise the number is cast to double for the wrapper.
            if (submitCsrResponse?.CsrSequenceNo == null)
            {
                Logger.Info("SubmitCsr method call failed");
                response.IsSuccess = false;
            }
            else
            {
                Logger.Info("SubmitCsr method call success");
                response.Data.CsrSequenceNumber = (double)submitCsrResponse.CsrSequenceNo;
            }

            return response;
        }

        /// <summary>
        ///     Retrieves a certificate.
        /// </summary>
        /// <param name="csrWrapper">The csr wrapper.</param>
        /// <param name="userPin">The user pin.</param>
        /// <param name="serialNumber">The serial number.</param>
        /// <returns>dataResponse</returns>
        public DataResponse<Certificate> RetrieveCertificate(CsrWrapper csrWrapper, string userPin, string serialNumber)
        {
            Logger.Debug("about to call RetrieveCertificate");
            SetContextInfoForIssuanceTypeOperations(serialNumber);

            var response = new DataResponse<Certificate> { IsSuccess = true };
            // The lookup is keyed only by the sequence number that SubmitCsr stored on the
            // wrapper, so SubmitCsr must have succeeded first.
            var certRequest = new CsrStatus { CsrSequenceNo = csrWrapper.CsrSequenceNumber };
            certRequest.ContextInfo = _contextInfo;
            // Uses the client's typed certificate call instead of SendData, so no serializer step
            // is needed.
            var retrieveCertificateResponse = _cms.RetrieveCertificate(certRequest);
            if (retrieveCertificateResponse?.CertificateString == null)
            {
                Logger.Info(string.Format("Retreive certificate failed for csrSequenceNo: {0}", csrWrapper.CsrSequenceNumber));
                response.IsSuccess = false;
            }
            else
            {
                Logger.Info(string.Format("Retreived certificate successfully for csrSequenceNo: {0}", csrWrapper.CsrSequenceNumber));
                CertificateType certificateType;
                // CaName is upper-cased with the current culture and must match a CertificateType
                // member name; Enum.TryParse also accepts numeric text. A certificate whose CA
                // name does not parse is reported as a failure even though it was retrieved.
                var certificateTypeParsed = Enum.TryParse(retrieveCertificateResponse.CaName.ToUpper(), out certificateType);

                if (certificateTypeParsed)
                {
                    // The certificate name is the subject uuid plus the CERTIFICATE_NAME suffix,
                    // and the user PIN is passed through unchanged for the caller.
                    response.Data = new Certificate
                    {
                        Content = retrieveCertificateResponse.CertificateString,
                        CaName = retrieveCertificateResponse.CaName,
                        Name = csrWrapper.SubjectUuid + ConstantStrings.CERTIFICATE_NAME,
                        AppletType = csrWrapper.AppletType,
                        KeyContainerName = csrWrapper.KeyContainerName,
                        UserPin = userPin,
                        CertificateType = certificateType
                    };
                }
                else
                {
                    Logger.Debug("Can't parse CaName for CertificateType");
                    response.IsSuccess = false;
                }
            }

            return response;
        }

        /// <summary>
        ///     Updates the cert collection status.
        /// </summary>
        /// <param name="certificateInfo">The certificate information.</param>
        /// <returns>dataResponse</returns>
        public DataResponse<CertificateInfo> UpdateCertCollectionStatus(CertificateInfo certificateInfo)
        {
            Logger.Debug("about to call UpdateCertCollectionStatus");
            SetContextInfoForIssuanceTypeOperations(certificateInfo.DeviceSerialNo);

            var response = new DataResponse<CertificateInfo> { IsSuccess = true };
            // The caller's CertificateInfo is changed to carry the shared context and then sent;
            // the decoded reply becomes Data only when its ErrorId is exactly 0.
            certificateInfo.ContextInfo = _contextInfo;
            var jsonResponse = _cms.SendData(certificateInfo, ConstantStrings.UPDATE_CERT_COLLECTION_STATUS);

            var certificateInfoResponse = _serializer.DeserializeCmsResponse<CertificateInfo>(jsonResponse);
            if (certificateInfoResponse?.ErrorId != 0)
            {
                Logger.Info("UpdateCertCollectionStatus method call failed");
                response.IsSuccess = false;
            }
            else
            {
                Logger.Info("UpdateCertCollectionStatus method call success");
                response.Data = certificateInfoResponse;
            }

            return response;
        }  // end UpdateCertCollectionStatus method


        /// <summary>
        ///     Logs the client message.
        /// </summary>
        /// <param name="operation">The operation.</param>
        /// <param name="serialNumber">The serial number.</param>
        /// <param name="serverMessage">The server message.</param>
        /// <param name="serverMessageId">The server message identifier.</param>
        /// <returns>response</returns>
        public Response LogClientMessage(string operation, string serialNumber, string serverMessage, int serverMessageId)
        {
            Logger.Info("about to call LogClientMessage back end method.");

            SetContextInfoForIssuanceTypeOperations(serialNumber);
            var operationTmp = _contextInfo.Operation;
            // The caller's operation name replaces the context's Operation for this log call only
            // and is restored at the end.
            _contextInfo.Operation = operation;

            var response = new Response { IsSuccess = true };

            var clientInfo = new ClientInfo
            {
                ServerMessage = serverMessage,
                ServerMessageID = serverMessageId
            };
            clientInfo.ContextInfo = _contextInfo;

            var jsonResponse = _cms.SendData(clientInfo, ConstantStrings.LOG_CLIENT_MESSAGE);

            var clientInfoResponse = _serializer.DeserializeCmsResponse<ClientInfo>(jsonResponse);
            // Only a null decoded reply counts as failure; its ErrorId is not checked.
            if ( clientInfoResponse == null )
            {
                Logger.Info("LogClientMessage method call failed");
                response.IsSuccess = false;
            }

            _contextInfo.Operation = operationTmp;

            return response;
        }   // end LogClientMessage method


        /// <summary>
        ///     Gets the certificate details.
        /// </summary>
        /// <param name="subjectSerialNumber">The subject serial number.</param>
        /// <param name="subjectUuid">The subject uuid.</param>
        /// <param name="appletType">The applet type.</param>
        /// <returns>dataResponse</returns>
        public DataResponse<UserCertificates> GetCertificateDetails(string subjectSerialNumber, string subjectUuid, string appletType)
        {
            Logger.Debug("about to call GetCertificateDetails");
            SetContextInfoForIssuanceTypeOperations(subjectSerialNumber);

            var response = new DataResponse<UserCertificates> { IsSuccess = true };

            var certificateInfo = new CertificateInfo()
            {
                ContextInfo = _contextInfo,
                DeviceSerialNo = subjectSerialNumber,
                Uuid = subjectUuid,
                KeyContainerStatus = Constants.CONTAINER_DELETED,
                AppletType = appletType
            };

            var jsonResponse = _cms.SendData(certificateInfo, ConstantStrings.GET_CERTIFICATE_DETAILS);
            var certificateInfoResponse = _serializer.DeserializeCmsResponse<UserCertificates>(jsonResponse);
            // As in the update methods, a null reply fails because null differs from 0.
            if ( certificateInfoResponse?.ErrorId != 0 )
            {
                Logger.Info("GetCertificateDetails method call failed");
                response.IsSuccess = false;
            }
            else
            {
                Logger.Info("GetCertificateDetails method call success");
                response.Data = certificateInfoResponse;
            }

            return response;
        }   // end GetCertificateDetails method


        /// <summary>
        ///     Submits the remote cancel.
        /// </summary>
        /// <param name="subjectSerialNumber">The subject serial number.</param>
        /// <param name="subjectUuid">The subject uuid.</param>
        /// <returns>response</returns>
        public Response SubmitRemoteCancel(string subjectSerialNumber, string subjectUuid)
        {
            Logger.Debug("about to call SubmitRemoteCancel");
            SetContextInfoForIssuanceTypeOperations(subjectSerialNumber);

            // Unlike the other operations, failures here are reported by throwing, so the returned
            // response only ever has IsSuccess true.
            var response = new Response();
            response.IsSuccess = true;

            var cancelRequest = new RemoteCancelRequest()
            {
                ContextInfo = _contextInfo,
                DeviceSerialNo = subjectSerialNumber,
                Uuid = subjectUuid,
                RevokeComment = ConstantStrings.REVOKE_SMARTCARD,
                RevokeId = Constants.REVOKE_ID
            };

            var jsonResponse = _cms.SendData(cancelRequest, ConstantStrings.SUBMIT_REMOTE_CANCEL);
            // The null-conditional operator short-circuits the whole Replace chain, so a null
            // reply stays null; brackets are stripped as in GetSmartCardDevice.
            jsonResponse = jsonResponse?.Replace("[", "").Replace("]", "");
            if (string.IsNullOrEmpty(jsonResponse))
            {
                Logger.Info("SubmitRemoteCancel returned no data.");
                throw new Exception("SubmitRemoteCancel returned no data.");
            }

            var remoteCancelResponse = _serializer.DeserializeCmsResponse<RemoteCancelResponse>(jsonResponse);
            Logger.Info("remoteCancelResponse is: " + remoteCancelResponse?.ResponseString);
            // Revocation counts as successful only if the response string contains this exact,
            // case-sensitive phrase; a null reply or null ResponseString evaluates to false and
            // throws.
            if (!(remoteCancelResponse?.ResponseString?.Contains("Revocation request submitted") ?? false))
            {
                Logger.Info("SubmitRemoteCancel failed.  Response string does not indicate success.");
                throw new Exception("SubmitRemoteCancel failed.");
            }

            Logger.Info("Card has been successfully revoked.");
            return response;
        }   // end SubmitRemoteCancel method


        /// <summary>
        ///     Gets factory So pin.
        /// </summary>
        /// <param name="request">The data.</param>
        /// <returns>dataResponse</returns>
        public DataResponse<CardDetails> GetFactorySoPin(CardDetails request)
        {
            Logger.Debug("about to call the GetFactorySoPin back end method.");
            SetContextInfoForIssuanceTypeOperations(request.SerialNumber);

            CardDetails card = null;
            var response = new DataResponse<CardDetails> { IsSuccess = true };

            request.ContextInfo = _contextInfo;
            var jsonResponse = _cms.SendData(request, ConstantStrings.GET_FACTORY_SO_PIN);

            // No decryption or success check is done here: the reply's fields, including any
            // SoPin, are returned as the serializer decoded them, and IsSuccess stays true.
            card = _serializer.DeserializeCmsResponse<CardDetails>(jsonResponse);

            response.Data = card;
            return response;
        }   // end GetFactorySoPin method


    }       // end class CmsAdapter
}           // end namespace ExternalServices.CMS
