/*
 * Rejects an expired certificate by throwing a CmsProcessException with ERR1004 under the
 * initiating-smartcard status; a certificate that has not expired returns silently.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using ExternalServices.Model.Constants;
using ExternalServices.Model.Exceptions;
using ExternalServices.Model.Responses;
using ExternalServices.Model.Types;
using NLog;

namespace ElbeMex.CMS.Utility
{
    public static class SelfServiceCertificateChecker
    {
        public static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        //check certificate is still valid
        public static void VerifyCertificate(X509Certificate2 cert)
        {
            DateTime now = DateTime.Now;
            // NotAfter is compared with local time and only a strictly earlier NotAfter fails, so
            // a certificate expiring at this exact moment still passes.
            if (cert.NotAfter < now)
            {
                Logger.Info("Certificate has expired.");
                throw new CmsProcessException(new CmsProcessStatus(
                    ConstantStrings.INITIATING_SMARTCARD, StatusType.ERROR, ConstantStrings.ERR1004));
            }
        }
    }
}
