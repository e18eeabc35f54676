/*
 * Collects the message texts, and one string code, for request validation failures, registry
 * switching, access denial, invalid applet types, bad requests and timeouts. The members are
 * static readonly, not const, so other assemblies read them at run time instead of copying their
 * values at compile time. The public constructor makes an instance that holds nothing.
 */
namespace ExternalServices.Model.Constants
{
    public class InternalErrors
    {
        public InternalErrors()
        {
        }

        /* Request Validation */
        public static readonly string INVALID_FIRST_NAME = "Invalid first name.";
        /// <summary>
        /// The INVALID_ texts line up by name with CmsOperationRequest fields, for example
        /// LastName, LifeCycleId, RaRoleDn, IamRequestNum, SsoTicket and UserPin.
        /// </summary>
        public static readonly string INVALID_LAST_NAME = "Invalid last name.";
        public static readonly string INVALID_LIFE_CYCLE_ID = "Invalid life cycle id.";
        public static readonly string INVALID_RAROLEDN = "Invalid ra role dn.";
        public static readonly string INVALID_REQUEST_MESSAGE = "Invalid request format.";
        public static readonly string INVALID_REQUEST_NUM = "Invalid iam request number.";
        public static readonly string INVALID_SSOTICKET = "Invalid sso ticket.";
        public static readonly string INVALID_SESSIONID = "Invalid session id.";
        public static readonly string INVALID_CODEBASE = "Invalid codebase.";
        public static readonly string INVALID_SUBJECT_UUID = "Invalid subject uuid.";
        public static readonly string INVALID_USER_UUID = "Invalid user uuid.";

        public static readonly string INVALID_CARD_LAYOUT = "Invalid card layout.";
        public static readonly string INVALID_PREFERRED_NAME = "Invalid preferred name.";
        public static readonly string INVALID_IMAGE_STRING = "Invalid image string.";
        
        public static readonly string INVALID_SERIAL_NUMBER = "Invalid serial number.";
        public static readonly string INVALID_NEW_PASSCODE = "Invalid new passcode.";
        public static readonly string INVALID_PASSCODE = "Invalid passcode.";

        public static readonly string INVALID_ISSUANCE_TYPE = "Invalid issuance type.";

        /* Registry Switching */
        public static readonly string REGISTRY_SWITCH_FAILED = "Switching the registry to {0} mode failed.";
        /// <summary>
        /// This code is a string, while Response.ErrorCode is an int, so it must be parsed before
        /// being stored there; int.Parse gives 5000.
        /// </summary>
        public static readonly string REGISTRY_SWITCH_FAILED_CODE = "5000";

        public static readonly string CMS_SERVICE_ACCESS_DENIED = "Access has been denied";
        public static readonly string CMS_SERVICE_ACCESS_DENIED_MESSAGE = "CMS Business Service - Access has been denied";

        /// <summary>
        /// Needs one argument: string.Format(INVALID_APP_TYPE, Types.AppletType.Unknown) gives
        /// "Invalid AppletType: Unknown".
        /// </summary>
        public static readonly string INVALID_APP_TYPE = "Invalid AppletType: {0}";

        public static readonly string INVALID_REQUEST = "Invalid request received";

        /// <summary>
        /// A short text paired with the longer _MESSAGE text below, as with access denied above.
        /// </summary>
        public static readonly string CMS_SERVICE_TIMEOUT = "SSC | Timeout";
        public static readonly string CMS_SERVICE_TIMEOUT_MESSAGE = "CMS Business Service - Request has timed out.";
    }
}
