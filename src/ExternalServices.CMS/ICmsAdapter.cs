using ExternalServices.Model.CmsData;
using ExternalServices.Model.Certificates;
using ExternalServices.Model.Device;
using ExternalServices.Model.Responses;
using ExternalServices.Model.Types;

namespace ExternalServices.CMS
{
    /// <summary>
    ///     Adapts the CMS operations to the CMS client.
    /// </summary>
    public interface ICmsAdapter
    {
        /// <summary>
        ///     Sets up the cms data.
        /// </summary>
        /// <param name="backEndOpType">Backend operations</param>
        void SetupCmsData(BackEndOpType backEndOpType);

        /// <summary>
        ///     Sets the CertSerialNumber.
        /// </summary>
        string CertSerialNumber { set; }

        /// <summary>
        ///     Gets a smart card device.
        /// </summary>
        /// <param name="uuid">The uuid.</param>
        /// <param name="cardSerialNumber">The serial number.</param>
        /// <param name="atr">The atr.</param>
        /// <param name="soPinRequired">True if Sopin needs to be returned</param>
        /// <param name="lifeCycleId">Name of life operation being performed</param>
        /// <returns>dataResponse</returns>
        DataResponse<CardDetails> GetSmartCardDevice(string uuid, string cardSerialNumber, string atr, bool soPinRequired, string lifeCycleId);

        /// <summary>
        ///     Gets a smart card device sdw.
        /// </summary>
        /// <param name="serialNumber">The device serial number.</param>
        /// <returns>dataResponse</returns>
        DataResponse<CardDetails> GetSmartCardDeviceSdw(string serialNumber);

        /// <summary>
        ///     Saves a smart card device.
        /// </summary>
        /// <param name="card">The card.</param>
        /// <returns>dataResponse</returns>
        DataResponse<CardDetails> SaveSmartCardDevice(CardDetails card);

        /// <summary>
        ///     Updates smart card device.
        /// </summary>
        /// <param name="request">The card.</param>
        /// <returns>response</returns>
        Response UpdateSmartCardDeviceOne(CardDetails request);

        /// <summary>
        ///     Updates smart card device.
        /// </summary>
        /// <param name="request">The card.</param>
        /// <returns>response</returns>
        Response UpdateSmartCardDeviceTwo(CardDetails request);

        /// <summary>
        ///     Updates the smart card device status.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <returns>The response.</returns>
        Response UpdateSmartCardDeviceStatus(CardStatus request);

        /// <summary>
        ///     Submits a Csr.
        /// </summary>
        /// <param name="csrWrapper">The csr wrapper.</param>
        /// <param name="card">The card.</param>
        /// <returns>dataResponse</returns>
        DataResponse<CsrWrapper> SubmitCsr(CsrWrapper csrWrapper, Card card);

        /// <summary>
        ///     Retrieves a certificate.
        /// </summary>
        /// <param name="csrWrapper">The csr wrapper.</param>
        /// <param name="userPin">The user pin.</param>
        /// <param name="serialNumber">The serial number.</param>
        /// <returns>dataResponse</returns>
        DataResponse<Certificate> RetrieveCertificate(CsrWrapper csrWrapper, string userPin, string serialNumber);

        /// <summary>
        ///     Updates the cert collection status.
        /// </summary>
        /// <param name="certificateInfo">The certificate information.</param>
        /// <returns>dataResponse</returns>
        DataResponse<CertificateInfo> UpdateCertCollectionStatus(CertificateInfo certificateInfo);

        /// <summary>
        ///     Logs the client message.
        /// </summary>
        /// <param name="operation">The operation.</param>
        /// <param name="serialNumber">The serial number.</param>
        /// <param name="errorMessage">The error message.</param>
        /// <param name="errorMessageId">The error message identifier.</param>
        /// <returns>response</returns>
        Response LogClientMessage(string operation, string serialNumber, string errorMessage, int errorMessageId);

        /// <summary>
        ///     Gets the certificate details.
        /// </summary>
        /// <param name="subjectSerialNumber">The subject serial number.</param>
        /// <param name="subjectUuid">The subject uuid.</param>
        /// <param name="appletType">The applet type.</param>
        /// <returns>dataResponse</returns>
        DataResponse<UserCertificates> GetCertificateDetails(string subjectSerialNumber, string subjectUuid, string appletType);

        /// <summary>
        ///     Submits the remote cancel.
        /// </summary>
        /// <param name="subjectSerialNumber">The subject serial number.</param>
        /// <param name="subjectUuid">The subject uuid.</param>
        /// <returns>response</returns>
        Response SubmitRemoteCancel(string subjectSerialNumber, string subjectUuid);

        /// <summary>
        ///     Gets the Factory So pin.
        /// </summary>
        /// <param name="request">The card.</param>
        /// <returns>dataResponse</returns>
        DataResponse<CardDetails> GetFactorySoPin(CardDetails request);
    }     // end ICmsAdapter interface
}         // end ExternalServices.CMS namespace
