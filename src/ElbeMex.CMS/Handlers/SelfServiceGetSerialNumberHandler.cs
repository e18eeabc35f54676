/*
 * Reads the subject smartcard's serial number or its authentication certificate for self-service
 * requests. No request validator is injected, and SetupForRequest never calls ValidateRequest. It
 * sends progress updates through the self-service callback, reads card info with the certificate
 * flag set and validates the cards. GetSerialNumber and GetCertificate then each fetch the subject
 * card service again from the injected provider and read from its Card.
 */
using CrossCutter;
using ExternalServices;
using ExternalServices.CardServices;
using ExternalServices.Model.Constants;
using ExternalServices.Model.Exceptions;
using ExternalServices.Model.Responses;
using ExternalServices.Model.Types;
using ExternalServices.PlatformServices;
using ExternalServices.Utility;
using Microsoft.AspNet.SignalR;
using ElbeMex.CMS.ServiceProvider;
using ElbeMex.CMS.ServiceProviderValidation;
using ElbeMex.CMS.Utility;
using NLog;
using System;
using System.Security.Cryptography.X509Certificates;

namespace ElbeMex.CMS.Handlers
{
    public class SelfServiceGetSerialNumberHandler : BaseCmsProcessHandler
    {

        /// <summary>
        /// Overwritten by each call to GetSerialNumber or GetCertificate.
        /// </summary>
        private CardService _subjectCardService;


        public SelfServiceGetSerialNumberHandler(IBaseServiceProvider unknownSubjectServiceProvider, 
            IBaseServiceProviderValidator selfServiceGetSerialNumberServiceProviderValidator,
            ICardServiceProviderFactory cardServiceProviderFactory,
            IPlatformService platformService)
        {
            _serviceProvider = unknownSubjectServiceProvider;
            _serviceProviderValidator = selfServiceGetSerialNumberServiceProviderValidator;
            _cardServiceProviderFactory = cardServiceProviderFactory;
            _platformService = platformService;
        }


        /// <summary>
        /// Progress updates go out before card info is read. The final scanning update is sent only
        /// after the cards pass validation, so an exception from GetCardInfo or ValidateCards stops
        /// before it.
        /// </summary>
        public void SetupForRequest()
        {
            // client updates
            CmsProcessStatus certificateCheck =
                new CmsProcessStatus(ConstantStrings.INITIATING_SMARTCARD,
                                StatusType.INPROGRESS,
                                ConstantStrings.INITIALISE_PROCESS);
            _callbackWrapper.SelfServiceClientUpdate(certificateCheck);

            _callbackWrapper.SelfServiceClientUpdate(certificateCheck);

            CmsProcessStatus deviceIndicator =
              new CmsProcessStatus(ConstantStrings.INITIATING_SMARTCARD,
                   StatusType.INPROGRESS,
                   "Get Smartcard Reader List");
            _callbackWrapper.SelfServiceClientUpdate(deviceIndicator);

            bool getCert = true;
            GetCardInfo(getCert);
            ValidateCards();


            CmsProcessStatus clientUpdateStatus =
               new CmsProcessStatus(ConstantStrings.INITIATING_SMARTCARD,
               StatusType.INPROGRESS,
               "Scanning for Smartcard Serial number");
            _callbackWrapper.SelfServiceClientUpdate(clientUpdateStatus);
        }

        public string GetSerialNumber()
        {
            Logger.Info("Self Service GetSerialNumber starting");

            _subjectCardService = _serviceProvider.GetSubjectCardService();
            // Returns the raw Card.SerialNumber with no null or empty check.
            return _subjectCardService.Card.SerialNumber;
        }

        public string GetCertificate()
        {
            Logger.Info("GetSubjectCardDetails starting");

            string encodedCert = string.Empty;

            _subjectCardService = _serviceProvider.GetSubjectCardService();

            // Null certificate bytes are reported with ERR1004 before any encoding or parsing.
            byte[] cert = _subjectCardService.Card.AuthCertBytes;

            // extra verification that I've got info from server that I expect
            if (cert == null)
            {
                throw new CmsProcessException(new CmsProcessStatus(ConstantStrings.INITIATING_SMARTCARD,
                    StatusType.ERROR, ConstantStrings.ERR1004));
            }

            // Encode certificate for CMS data
            encodedCert = Convert.ToBase64String(cert);
            // Convert.ToBase64String never returns null, but it returns an empty string for a
            // zero-length array. This check therefore rejects an empty certificate: 0 bytes give
            // "", while 3 bytes give 4 characters.
            if (encodedCert == null || encodedCert == string.Empty)
            {
                throw new CmsProcessException(new CmsProcessStatus(ConstantStrings.INITIATING_SMARTCARD,
                    StatusType.ERROR, ConstantStrings.ERR1004));
            }

            // Verify certificate is valid
            using X509Certificate2 certificate = new X509Certificate2(cert);
            // The certificate object is disposed when the method ends. If the checker throws, the
            // encoded string is not returned and the exception propagates.
            SelfServiceCertificateChecker.VerifyCertificate(certificate);

            return encodedCert;
        }

        private void VerifyCertificate(X509Certificate2 cert)
        {
            var today = DateTime.Now;

            if (cert.NotAfter < today)
            {
                Logger.Info("Certificate has expired.");
                throw new CmsProcessException(new CmsProcessStatus(ConstantStrings.INITIATING_SMARTCARD,
                    StatusType.ERROR, ConstantStrings.ERR1004));
            }
        }
    }
}
