/*
 * Collects the integer codes used by the external services model: smart card lifecycle states,
 * certificate and container results, issuance and profile identifiers, PIN and passcode limits,
 * and the numbered status codes for the client card-preparation steps. They are static readonly
 * fields rather than const, so referencing assemblies read them at runtime instead of copying the
 * values in at compile time. Several numbers repeat across groups, for example 2 for an assigned
 * card, a written certificate and the card profile id, so a value only has meaning within its own
 * group.
 */
namespace ExternalServices.Model.Constants 
{ 
    /// <summary>
    /// All constants used for external services model
    /// </summary>
    public class Constants
    {        
        /// <summary>
        /// Card lifecycle states run from 1 to 6.
        /// </summary>
        public static readonly int SMART_CARD_UN_ASSIGNED = 1;
        public static readonly int SMART_CARD_ASSIGNED = 2; 
        public static readonly int SMART_CARD_ISSUED = 3;
        public static readonly int SMART_CARD_REPAIRED = 4;
        public static readonly int SMART_CARD_CANCELLED = 5;
        public static readonly int SMART_CARD_RENEWED = 6;
        /// <summary>
        /// Deleting a certificate is -2, the negative of the written value 2.
        /// </summary>
        public static readonly int CERT_DELETED_FROM_SMARTCARD = -2;
        public static readonly int CERT_WRITTEN_TO_SMARTCARD = 2;       
        public static readonly int CONTAINER_DELETED = 1;
        public static readonly int CARD_PROFILE_ID = 2;
        public static readonly int ISSUANCE_METHOD_ID = 1;
        public static readonly int ISSUANCE_TYPE_UNLOCKED = 3;
        public static readonly int ISSUANCE_TYPE_LOCKED = 4;
        public static readonly int REVOKE_ID = 1;
        public static readonly int PRINTED_STATUS = 1;
        public static readonly int OT_SMARTCARD_APPLET_COUNT = 2;         
        /// <summary>
        /// The low bound has six digits and the high bound has eight.
        /// </summary>
        public static readonly int  RANDOM_PIN_LOW = 100000;
        public static readonly int  RANDOM_PIN_HIGH = 99999999;
        public static readonly int KEY_SIZE = 1024;
        /// <summary>
        /// Step codes are grouped by hundreds, and each step keeps its place within a group. For
        /// example, initialising the card is 401, succeeds as 201 and fails as 303. Setting the SO
        /// PIN is 402, 202 and 304.
        /// </summary>
        public static readonly int CLIENT_INFO = 200;
        public static readonly int INITIALIZE_SMARTCARD_SUCCESS = 201;
        public static readonly int INITIALIZE_SMARTCARD_SET_SO_PIN_SUCCESS = 202;
        public static readonly int CREATE_TWO_RSA_1024_KEYPAIRS_SUCCESS = 203;
        public static readonly int CLIENT_LIB_LOAD_FAILED = 300;
        public static readonly int CLIENT_NO_SMARTCARD_READERS = 301;
        public static readonly int CLIENT_NO_SMARTCARD_PRESENT = 302;
        public static readonly int INITIALIZE_SMARTCARD_FAILED = 303;
        public static readonly int SMARTCARD_SET_SO_PIN_FAILED = 304;
        public static readonly int CREATE_TWO_RSA_1024_KEYPAIRS_FAILED = 305;
        public static readonly int CLIENT_INFO_LOG_SUCCESS = 400;
        public static readonly int INITIALIZE_SMARTCARD = 401;
        public static readonly int INITIALIZE_SMARTCARD_SET_SO_PIN = 402;
        public static readonly int CREATE_TWO_RSA_1024_KEYPAIRS = 403;
        public static readonly int CLIENT_INFO_ACCEPTED = 404;
        public static readonly int CLIENT_INFO_LOG_FAILURE = 500;
        public static readonly int SMART_CARD_ASSOCIATED_WITH_ANOTHER_USER = 501;
        public static readonly int CLIENT_INFO_REJECTED = 502;
        public static readonly int LIFECYCLE_ISSUE_NEW_CARD = 1000;
        /// <summary>
        /// These are the error codes for SO PIN, unblock and user PIN change.
        /// </summary>
        public static readonly int SO_PIN_FAILED_ERROR_CODE = 601;
        public static readonly int UNBLOCK_SMARTCARD_ERROR_CODE = 602;
        public static readonly int CHANGE_USER_PIN_SMARTCARD_ERROR_CODE = 603;
        /// <summary>
        /// New passcodes need at least 6 characters, which is stricter than the general minimum of
        /// 4. Both share the maximum of 8.
        /// </summary>
        public static readonly int MIN_PASSCODE_LENGTH = 4;
        public static readonly int MAX_PASSCODE_LENGTH = 8;
        public static readonly int MIN_NEW_PASSCODE_LENGTH = 6;
    }
}
