/*
 * Forwards card, certificate and logging operations to ICmsAdapter and turns thrown exceptions
 * into failed responses. Every operation method except SetupCmsData catches any exception, logs
 * its message at Info level and returns a response it created beforehand with IsSuccess set to
 * false. On success, whatever the adapter returned is passed back unchanged, null included.
 * CertSerialNumber only writes through to the adapter.
 */
using ExternalServices.Model.CmsData;
using ExternalServices.Model.Device;
using ExternalServices.Model.Responses;
using NLog;
using System;
using ExternalServices.Model.Certificates;
using ExternalServices.Model.Types;

namespace ExternalServices.CMS
{
    public class CmsService : ICmsService
    {
        #region Fields
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// All calls go to this adapter, and CertSerialNumber is stored on it rather than in this
        /// class.
        /// </summary>
        private readonly ICmsAdapter _cmsAdapter;



        #endregion

        #region Constructors
        public CmsService(ICmsAdapter cmsAdapter)
        {
            _cmsAdapter = cmsAdapter;
        }
        #endregion

        #region Methods

        #region Service calls
        /// <summary>
        /// Unlike the methods below, this one has no catch, so adapter failures reach the caller.
        /// </summary>
        public void SetupCmsData(BackEndOpType backEndOpType)
        {
            _cmsAdapter.SetupCmsData(backEndOpType);
        }
        public DataResponse<CardDetails> GetSmartCardDevice(string uuid, string serialNumber, string atr, bool soPinRequired, string lifeCycleId)
        {
            // Created first so that a failure still has an object to return. Only IsSuccess is
            // changed, so every other field keeps whatever the parameterless constructor set.
            var dataResponse = new DataResponse<CardDetails>();
            try
            {
                // The adapter's result replaces the pre-made response entirely, so if the adapter
                // returns null, the caller receives null.
                dataResponse = _cmsAdapter.GetSmartCardDevice(uuid, serialNumber, atr, soPinRequired, lifeCycleId);
            }
            catch (Exception e)
            {
                dataResponse.IsSuccess = false;
                // Only the message is logged, without the exception type or stack trace, and at
                // Info level rather than Error.
                Logger.Info("Exception: GetSmartCardDevice back end method failed.  Error message is: " + e.Message);
            }
            return dataResponse;
        }


        /// <summary>
        /// Wrapped the same way as GetSmartCardDevice, with the serial number as the only input.
        /// </summary>
        public DataResponse<CardDetails> GetSmartCardDeviceSdw(string serialNumber)
        {
            var dataResponse = new DataResponse<CardDetails>();
            try
            {
                dataResponse = _cmsAdapter.GetSmartCardDeviceSdw(serialNumber);
            }
            catch (Exception e)
            {
                dataResponse.IsSuccess = false;
                Logger.Info("Exception: GetSmartCardDeviceSdw back end method failed.  Error message is: " + e.Message);
            }
            return dataResponse;
        }

        /// <summary>
        /// On failure, the returned object holds nothing from the adapter, so callers must check
        /// IsSuccess before reading its content.
        /// </summary>
        public DataResponse<CardDetails> SaveSmartCardDevice(CardDetails card)
        {
            var dataResponse = new DataResponse<CardDetails>();
            try
            {
                dataResponse = _cmsAdapter.SaveSmartCardDevice(card);
            }
            catch (Exception e)
            {
                dataResponse.IsSuccess = false;
                Logger.Info("Exception: SaveSmartCardDevice back end method failed.  Error message is: " + e.Message);
            }
            return dataResponse;
        }

        /// <summary>
        /// Returns the plain Response type, so on failure the caller gets only the success flag and
        /// the constructor defaults; UpdateSmartCardDeviceTwo behaves the same.
        /// </summary>
        public Response UpdateSmartCardDeviceOne(CardDetails request)
        {
            var dataResponse = new Response();
            try
            {
                dataResponse = _cmsAdapter.UpdateSmartCardDeviceOne(request);
            }
            catch (Exception e)
            {
                dataResponse.IsSuccess = false;
                Logger.Info("Exception: UpdateSmartCardDeviceOne back end method failed.  Error message is: " + e.Message);
            }
            return dataResponse;
        }

        public Response UpdateSmartCardDeviceTwo(CardDetails request)
        {
            var dataResponse = new Response();
            try
            {
                dataResponse = _cmsAdapter.UpdateSmartCardDeviceTwo(request);
            }
            catch (Exception e)
            {
                dataResponse.IsSuccess = false;
                Logger.Info("Exception: UpdateSmartCardDeviceTwo back end method failed.  Error message is: " + e.Message);
            }
            return dataResponse;
        }

        /// <summary>
        /// The CardStatus is passed to the adapter unchanged; no validation happens at this layer.
        /// </summary>
        public Response UpdateSmartCardDeviceStatus(CardStatus request)
        {
            var dataResponse = new Response();
            try
            {
                dataResponse = _cmsAdapter.UpdateSmartCardDeviceStatus(request);
            }
            catch (Exception e)
            {
                dataResponse.IsSuccess = false;
                Logger.Info("Exception: UpdateSmartCardDeviceStatus back end method failed.  Error message is: " + e.Message);
            }
            return dataResponse;
        }

        /// <summary>
        /// The CsrWrapper and Card are handed over unchanged. A failure returns a new wrapper
        /// response, not the CsrWrapper that was passed in.
        /// </summary>
        public DataResponse<CsrWrapper> SubmitCsr(CsrWrapper csrWrapper, Card card)
        {
            var dataResponse = new DataResponse<CsrWrapper>();
            try
            {
                dataResponse = _cmsAdapter.SubmitCsr(csrWrapper, card);
            }
            catch (Exception e)
            {
                dataResponse.IsSuccess = false;
                Logger.Info("Exception: SubmitCsr back end method failed.  Error message is: " + e.Message);
            }
            return dataResponse;
        }

        /// <summary>
        /// userPin goes straight to the adapter; the only thing this method writes to the log is an
        /// exception message.
        /// </summary>
        public DataResponse<Certificate> RetrieveCertificate(CsrWrapper csrWrapper, string userPin, string serialNumber)
        {
            var dataResponse = new DataResponse<Certificate>();
            try
            {
                dataResponse = _cmsAdapter.RetrieveCertificate(csrWrapper, userPin, serialNumber);
            }
            catch (Exception e)
            {
                dataResponse.IsSuccess = false;
                Logger.Info("Exception: RetrieveCertificate back end method failed.  Error message is: " + e.Message);
            }
            return dataResponse;
        }

        /// <summary>
        /// The CertificateInfo passed in is not echoed back on failure; the caller gets a fresh
        /// response with IsSuccess false.
        /// </summary>
        public DataResponse<CertificateInfo> UpdateCertCollectionStatus(CertificateInfo certificateInfo)
        {
            var dataResponse = new DataResponse<CertificateInfo>();
            try
            {
                dataResponse = _cmsAdapter.UpdateCertCollectionStatus(certificateInfo);
            }
            catch (Exception e)
            {
                dataResponse.IsSuccess = false;
                Logger.Info("Exception: UpdateCertCollectionStatus back end method failed.  Error message is: " + e.Message);
            }
            return dataResponse;
        }

        /// <summary>
        /// A failure while recording a client message is reported through NLog and a failed
        /// Response, so the caller is never interrupted by an exception.
        /// </summary>
        public Response LogClientMessage(string operation, string serialNumber, string serverMessage, int serverMessageId)
        {
            var dataResponse = new Response();
            try
            {
                dataResponse = _cmsAdapter.LogClientMessage(operation, serialNumber, serverMessage, serverMessageId);
            }
            catch (Exception e)
            {
                dataResponse.IsSuccess = false;
                Logger.Info("Exception: LogClientMessage back end method failed.  Error message is: " + e.Message);
            }
            return dataResponse;
        }

        /// <summary>
        /// All three identifiers are forwarded as they are, and no empty or null check happens
        /// here.
        /// </summary>
        public DataResponse<UserCertificates> GetCertificateDetails(string subjectSerialNumber, string subjectUuid, string appletType)
        {
            var dataResponse = new DataResponse<UserCertificates>();
            try
            {
                dataResponse = _cmsAdapter.GetCertificateDetails(subjectSerialNumber, subjectUuid, appletType);
            }
            catch (Exception e)
            {
                dataResponse.IsSuccess = false;
                Logger.Info("Exception: GetCertificateDetails back end method failed.  Error message is: " + e.Message);
            }
            return dataResponse;
        }

        /// <summary>
        /// A failed cancel is visible only through IsSuccess on the returned Response.
        /// </summary>
        public Response SubmitRemoteCancel(string subjectSerialNumber, string subjectUuid)
        {
            var dataResponse = new Response();
            try
            {
                dataResponse = _cmsAdapter.SubmitRemoteCancel(subjectSerialNumber, subjectUuid);
            }
            catch (Exception e)
            {
                dataResponse.IsSuccess = false;
                Logger.Info("Exception: SubmitRemoteCancel back end method failed.  Error message is: " + e.Message);
            }
            return dataResponse;
        }

        /// <summary>
        /// A failure gives a fresh response rather than the card passed in, so the caller must
        /// check IsSuccess before reading it.
        /// </summary>
        public DataResponse<CardDetails> GetFactorySoPin(CardDetails card)
        {
            var dataResponse = new DataResponse<CardDetails>();
            try
            {
                dataResponse = _cmsAdapter.GetFactorySoPin(card);
            }
            catch (Exception e)
            {
                dataResponse.IsSuccess = false;
                Logger.Info("Exception: GetFactorySoPin back end method failed.  Error message is: " + e.Message);
            }
            return dataResponse;
        }
        #endregion

        #region Properties
        /// <summary>
        /// Has no getter, so the value can be set through the service but read only from the
        /// adapter.
        /// </summary>
        public string CertSerialNumber
        {
            set { _cmsAdapter.CertSerialNumber = value; }
        }
        #endregion
        #endregion
    }
}
