/*
 * Wraps a platform adapter and turns its results into Response objects; any exception is caught,
 * logged through NLog and reported as a failure. GetAllMiddlewareDetails is the only member that
 * sets the four middleware flags, so they hold their defaults or earlier values until it has run.
 * The other methods pass enrollment mode and spring check settings to the adapter, or deserialize
 * its IA details JSON.
 */
using System;
using ExternalServices.Adapters.Platform;
using ExternalServices.Model.Constants;
using NLog;
using ExternalServices.Model.Responses;
using ExternalServices.Model.Types;
using ExternalServices.Model.Platform;
using Newtonsoft.Json;

namespace ExternalServices.PlatformServices
{
    public class PlatformService : IPlatformService
    {
        protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly IPlatformAdapter _platformAdapter;

        public PlatformService(IPlatformAdapter adapter)
        {
            _platformAdapter = adapter;
        }

        public bool IsGemMiddlewareInstalled { get; set; }
        public bool IsOTMiddlewareInstalled { get; set; }
        public bool IsPIVMiddlewareInstalled { get; set; }
        public bool IsOTLatestMiddlewareVersion { get; set; }

        public Response GetAllMiddlewareDetails()
        {
            var response = new Response { IsSuccess = true };

            try
            {
                var allMiddlewareDetails = _platformAdapter.GetAllMiddlewareDetails();

                if (!allMiddlewareDetails.IsSuccess)
                {
                    response.IsSuccess = false;
                    return response;
                }

                var middlewareDetailsMap = allMiddlewareDetails?.Data?.Middlewares;

                // Each flag is true only when its key exists and Detected parses to true.
                // bool.Parse accepts "true" or "True" but throws on anything else, which lands in
                // the catch and leaves the flags already set in place.
                IsGemMiddlewareInstalled = middlewareDetailsMap.ContainsKey("GemaltoMiddleware") &&
                                           bool.Parse(middlewareDetailsMap["GemaltoMiddleware"].Detected);

                var idemia09MiddlewareInstalled = middlewareDetailsMap.ContainsKey("Idemia09Middleware") &&
                                                  bool.Parse(middlewareDetailsMap["Idemia09Middleware"].Detected);

                var idemia09MSUpdateInstalled = middlewareDetailsMap.ContainsKey("Idemia09MSUpdate") &&
                                                bool.Parse(middlewareDetailsMap["Idemia09MSUpdate"].Detected);

                // PIV support counts as installed if either of the two Idemia09 keys was detected.
                IsPIVMiddlewareInstalled = idemia09MiddlewareInstalled || idemia09MSUpdateInstalled;

                IsOTMiddlewareInstalled = middlewareDetailsMap.ContainsKey("OTMiddleware") &&
                                          bool.Parse(middlewareDetailsMap["OTMiddleware"].Detected);

                // When OTMiddleware is absent, the method returns success without reading a build
                // number.
                if (!IsOTMiddlewareInstalled)
                {
                    return response;
                }

                // BuildNo must be an integer string, and builds above 295 count as latest: "296"
                // sets true and "295" sets false. A non-numeric value throws into the catch and
                // reports failure.
                if (int.Parse(middlewareDetailsMap["OTMiddleware"].BuildNo) > 295)
                {
                    IsOTLatestMiddlewareVersion = true;
                }
                else
                {
                    IsOTLatestMiddlewareVersion = false;
                }
            }
            catch (Exception ex)
            {
                response.IsSuccess = false;
                Logger.Info($"Exception: GetAllMiddlewareDetails method failed.  Error message is: {ex.Message}");
            }

            return response;
        }

        /// <summary>
        /// The adapter's response is returned as is. The preset success response is used only when
        /// the adapter throws, and then it is turned into a failure.
        /// </summary>
        public Response SetSeries8EnrollmentMode(AppletType series8Applet)
        {
            var response = new Response {IsSuccess = true};

            try
            {
                response = _platformAdapter.SetSeries8EnrollmentMode(series8Applet);
            }
            catch (Exception ex)
            {
                response.IsSuccess = false;
                Logger.Info($"Exception: SetSeries8EnrollmentMode method failed.  Error message is: {ex.Message}");
            }

            return response;
        }

        /// <summary>
        /// Expects the adapter to return the IA details as a JSON string in Data and deserializes
        /// it into IaDetailsWrapper.
        /// </summary>
        public DataResponse<IaDetailsWrapper> GetIADetails()
        {
            var response = new DataResponse<IaDetailsWrapper> { IsSuccess = true };

            try
            {
                var iaDetailsResponse = _platformAdapter.GetIADetails();

                if (!(iaDetailsResponse?.IsSuccess ?? false))
                {
                    Logger.Info($"GetIADetails method call failed");
                    response.IsSuccess = false;
                    return response;
                }

                var ia = JsonConvert.DeserializeObject<IaDetailsWrapper>(iaDetailsResponse.Data);

                // A JSON null literal deserializes to null and is reported as failure. Malformed
                // JSON throws from JsonConvert and is caught below.
                if (ia == null)
                {
                    Logger.Info($"Failed to deserialize IA Details");
                    response.IsSuccess = false;
                    return response;
                }

                response.Data = ia;
            }
            catch (Exception ex)
            {
                response.IsSuccess = false;
                Logger.Info($"Exception: GetIADetails method failed.  Error message is: {ex.Message}");
            }

            return response;
        }

        /// <summary>
        /// Unlike the other methods, the fallback response is not preset to success. It is returned
        /// only after an exception, where it is set to failure.
        /// </summary>
        public Response SetIASpringCheck(bool springCheck)
        {
            var response = new Response();

            try
            {
                response = _platformAdapter.SetIASpringCheck(springCheck);
            }
            catch (Exception ex)
            {
                response.IsSuccess = false;
                Logger.Info($"Exception: SetIASpringCheck method failed.  Error message is: {ex.Message}");
            }

            return response;
        }
    }
}
