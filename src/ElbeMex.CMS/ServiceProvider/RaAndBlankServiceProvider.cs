/*
 * Pairs the RA card, found by the current request's user UUID, with a subject card looked up under
 * the blank-card UUID constant rather than any subject identifier.
 */
using CentralData;
using ExternalServices.CardServices;
using ExternalServices.Model.Constants;

namespace ElbeMex.CMS.ServiceProvider
{
    public class RaAndBlankServiceProvider : BaseServiceProvider
    {
        public override CardService GetRaCardService()
        {
            return GetCardServiceFor(CentralData.CentralData.Request.UserUuid);
        }

        public override CardService GetSubjectCardService()
        {
            return GetCardServiceFor(ConstantStrings.BLANK_CARD);
        }
    }
}
