/*
 * Serves subject-only processes: GetRaCardService always returns null, and the subject card is
 * looked up by the current request's subject UUID.
 */
using CentralData;
using ExternalServices.CardServices;
using NLog;

namespace ElbeMex.CMS.ServiceProvider
{
    public class SubjectServiceProvider : BaseServiceProvider
    {
        public override CardService GetRaCardService()
        {
            return null;
        }

        public override CardService GetSubjectCardService()
        {
            return GetCardServiceFor(CentralData.CentralData.Request.SubjectUuid);
        }
    }
}
