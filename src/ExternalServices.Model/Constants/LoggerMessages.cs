/*
 * Holds composite format strings for informational log lines about key creation, certificate
 * generation and writing, and registry switching. Placeholders are numbered, so each string needs
 * that many arguments. INVALID_CREATE_KEY_PAIR-style strings such as INFO_CREATE_KEY_PAIR take
 * three, and string.Format with fewer arguments throws FormatException.
 */
namespace ExternalServices.Model.Constants
{
    public class LoggerMessages
    {
        public LoggerMessages()
        {
        }

        public static readonly string INFO_CREATE_KEY = "Creating key for {0} certificate for AppletType: {1}.";
        public static readonly string INFO_CREATE_KEY_PAIR = "Creating key pair for: {0} with CN: {1} and container name: {2}";
        public static readonly string INFO_CREATE_KEY_PAIR_DONE = "Creation of key pair completed with success = {0}";
        public static readonly string INFO_FINALISE_CERTIFICATES_COUNT = "Inside finalizing certificates for subject Smartcard having certificate list size {0}";
        /// <summary>
        /// Has no placeholders, as INFO_GENERATING_X509_DONE also has none, so it can be logged as
        /// is.
        /// </summary>
        public static readonly string INFO_GENERATING_X509 = "Generating X509Certificate";
        public static readonly string INFO_GENERATING_X509_DONE = "Completed generating certificate";
        public static readonly string INFO_NUM_KEYS_CREATED = "Created {0} keys.";
        public static readonly string INFO_SWITCH_REGISTRY = "Switching registry to: {0}.";
        public static readonly string INFO_WRITING_CERTIFICATE = "Writing certificate with type: {0} and caname: {1} to card for user.";
        public static readonly string INFO_WRITING_CERTIFICATE_DONE = "Smartcard import certificate result for keycontainername : {0} is: {1}.";
    }
}
