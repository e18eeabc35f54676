/*
 * Defines the life cycle id codes as numeric strings, which compare directly with the string
 * CmsOperationRequest.LifeCycleId. Each RA-driven operation has a self-service counterpart 100
 * higher: 4000/4100, 3000/3100 and 3200/3300.
 */
namespace ExternalServices.Model.Constants
{
    public class LifeCycleIds
    {
        public LifeCycleIds()
        {
        }
        public static readonly string ISSUE = "1000";
        public static readonly string PRINTONLY = "1500";
        public static readonly string CANCEL = "2000";

        public static readonly string RA_RENEW = "4000";
        public static readonly string SELF_RENEW = "4100";

        public static readonly string REPAIR = "5000";
        
        public static readonly string MANAGE = "6500";

        public static readonly string RAUNLOCK = "3000";
        public static readonly string SELFSERVICEUNLOCK = "3100";

        public static readonly string RACHANGEPIN = "3200";
        public static readonly string SELFCHANGEPIN = "3300";
    }
}
