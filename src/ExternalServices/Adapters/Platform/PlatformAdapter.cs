/*
 * Calls PlatformMethods for the Identity Agent details and spring check, the detected middlewares
 * and the Series 8 enrollment registry value. Each CommonReturnCode becomes a Response or
 * DataResponse through Result. SetSeries8EnrollmentMode maps the applet type first and rejects
 * unknown without touching the registry. It then writes 1 for agile or 0 otherwise under
 * HKEY_LOCAL_MACHINE. On failure it replaces the generic error with the registry-switch code and
 * message.
 */
using CMSPlatformMethods;
using ExternalServices.Model;
using ExternalServices.Model.Constants;
using ExternalServices.Model.Responses;
using ExternalServices.Model.Types;
using HSUtils;
using NLog;

namespace ExternalServices.Adapters.Platform
{
    /// <summary>   The platform: Identity Agent, installed middlewares, minidriver registry switches. </summary>
    public class PlatformAdapter : IPlatformAdapter
    {
        protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// The trailing backslash is needed because the key path is appended directly to this
        /// prefix.
        /// </summary>
        private const string LOCAL_MACHINE = "HKEY_LOCAL_MACHINE\\";

        public DataResponse<string> GetIADetails()
        {
            var returnCode = PlatformMethods.GetIADetails(out string iaDetails);
            return Result(returnCode, nameof(GetIADetails), iaDetails);
        }

        public Response SetIASpringCheck(bool springCheck)
        {
            // Result<object> with null data yields a DataResponse<object>, returned here as a
            // plain Response.
            return Result<object>(PlatformMethods.SetIASpringCheck(springCheck), nameof(SetIASpringCheck), null);
        }

        public DataResponse<DetectedMiddlewares> GetAllMiddlewareDetails()
        {
            var returnCode = PlatformMethods.GetDetectedMiddlewares(out DetectedMiddlewares middlewares);
            return Result(returnCode, nameof(GetAllMiddlewareDetails), middlewares);
        }

        /// <summary>   Switches the Oberthur PIV minidriver to the agile (GARRADEX) or compatibility enrollment. </summary>
        public Response SetSeries8EnrollmentMode(AppletType series8EnrollmentMode)
        {
            PlatformEnrollmentMode mode = series8EnrollmentMode.ToApiSeries8AppletType();
            // An unmappable applet type fails before any logging or registry write, with no
            // ErrorCode set.
            if (mode == PlatformEnrollmentMode.unknown)
            {
                return new Response
                {
                    IsSuccess = false,
                    ErrorMessage = string.Format(InternalErrors.INVALID_APP_TYPE, series8EnrollmentMode)
                };
            }

            Logger.Info(string.Format(LoggerMessages.INFO_SWITCH_REGISTRY, mode));
            // Once unknown is excluded, every mode other than agile writes 0.
            var returnCode = PlatformMethods.SetLocalMachineDword(LOCAL_MACHINE + ConstantStrings.ENROLLMENT_KEY_PATH,
                ConstantStrings.ENROLLMENT_KEY, mode == PlatformEnrollmentMode.agile ? 1 : 0);
            var response = Result<object>(returnCode, nameof(SetSeries8EnrollmentMode), null);
            if (!response.IsSuccess)
            {
                // Result never sets ErrorCode, so this is the only place the platform adapter
                // gives one.
                response.ErrorCode = int.Parse(InternalErrors.REGISTRY_SWITCH_FAILED_CODE);
                response.ErrorMessage = string.Format(InternalErrors.REGISTRY_SWITCH_FAILED, mode);
            }

            return response;
        }

        private static DataResponse<T> Result<T>(CommonReturnCode returnCode, string operation, T data)
        {
            if (returnCode != CommonReturnCode.SUCCESS)
            {
                Logger.Info($"{operation} failed.  Return code is: {returnCode}");
            }

            // Data is passed through even on failure, whatever the out parameter held;
            // ErrorMessage carries the return code's name.
            return new DataResponse<T>
            {
                IsSuccess = returnCode == CommonReturnCode.SUCCESS,
                Data = data,
                ErrorMessage = returnCode == CommonReturnCode.SUCCESS ? null : returnCode.ToString()
            };
        }
    }
}
