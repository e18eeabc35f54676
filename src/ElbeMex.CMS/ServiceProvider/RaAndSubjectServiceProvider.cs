/*
 * Looks up both cards by UUIDs taken from the shared current request: the RA card by the user's
 * UUID and the subject card by the subject's UUID.
 */
using CentralData;
using ExternalServices.CardServices;
using NLog;

namespace ElbeMex.CMS.ServiceProvider
{
    public class RaAndSubjectServiceProvider : BaseServiceProvider
    {
        public override CardService GetRaCardService()
        {
            return GetCardServiceFor(CentralData.CentralData.Request.UserUuid);
        }

        public override CardService GetSubjectCardService()
        {
            return GetCardServiceFor(CentralData.CentralData.Request.SubjectUuid);
        }
    }
}
