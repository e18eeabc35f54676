/*
 * SignalR hub that lets an allowed browser origin ask for its version or have a challenge signed
 * by the identity agent at the far end of a named pipe. SignChallenge first checks the Origin
 * header against the CORS whitelist, then claims a process-wide in-progress flag, refuses to run
 * while the CMS hub reports its own operation, and only then calls PipeHandler. Failures are
 * returned as a response with IsSuccess false and an ErrorCodes value rather than thrown to the
 * client, and a claimed flag is released in the finally block.
 */
using System;
using System.Collections.Concurrent;
using System.Reflection;
using Microsoft.AspNet.SignalR;
using ElbeMex.InternetIA.Exceptions;
using ElbeMex.InternetIA.Responses;
using NLog;
using ElbeMex.CMS;
using CrossCutter;
using ElbeMex.Whitelist;
using System.Threading.Tasks;

namespace ElbeMex.InternetIA
{
    public class InternetIaHub : Hub
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Static, so shared by every hub instance and connection in the process; only the key
        /// "operationInProgress" is used, and true means a SignChallenge call currently holds it.
        /// </summary>
        internal static ConcurrentDictionary<string, bool> InternetIAHubStateData = new ConcurrentDictionary<string, bool>();

        /// <summary>
        /// Any exception, including a rejected origin, is reported as ERR_INTERNAL_IN_CM with the
        /// exception message, not as ERR_ACCESS_DENIED.
        /// </summary>
        public GetHubVersionResponse GetHubVersion()
        {
            Logger.Info(nameof(GetHubVersion) + "()");

            GetHubVersionResponse getHubVersionResponse = new GetHubVersionResponse();

            try
            {
                CheckAccessAllowedToInternetIAHub();

                string version = Assembly.GetEntryAssembly().GetName().Version.ToString();

                getHubVersionResponse.Version = version;
                getHubVersionResponse.IsSuccess = true;

                Logger.Info($"{nameof(GetHubVersion)} success.");
            }
            catch (Exception e)
            {
                getHubVersionResponse.Version = string.Empty;
                getHubVersionResponse.IsSuccess = false;
                getHubVersionResponse.ErrorDescription = e.Message;
                getHubVersionResponse.ErrorCode = ErrorCodes.ERR_INTERNAL_IN_CM;

                Logger.Info($"{nameof(GetHubVersion)} failed.  Error description is: " + e.Message);
            }

            return getHubVersionResponse;
        }

        public async Task<SignChallengeResponse> SignChallenge(string challenge)
        {
            Logger.Info(nameof(SignChallenge) + "()");

            SignChallengeResponse response = new SignChallengeResponse();
            // Set only after CheckStillRunning succeeds, so the finally block clears the flag only
            // for the call that claimed it; a call refused because another is running leaves that
            // other call's flag alone.
            bool operationStarted = false;

            try
            {
                CheckAccessAllowedToInternetIAHub();
                CheckStillRunning();
                operationStarted = true;
                // Runs after the claim, so a refusal here still passes through finally and frees
                // the flag.
                CheckCMSOpRunning();

                response = AddAnalyticsData(await CallIAAsync(challenge));

                Logger.Info($"{nameof(SignChallenge)} method call now returned successfully.  About to respond to javascript.");
            }
            catch (SignChallengeException e)
            {
                // Only ERR_TIMEDOUT_IN_CM marks a timeout; ERR_NO_IA, ERR_ACCESS_DENIED and the
                // two in-progress codes leave it false.
                response.RequestTimedOut = (e.ErrorCode == ErrorCodes.ERR_TIMEDOUT_IN_CM) ? true : false;
                response.IsSuccess = false;
                response.RequestCancelled = false;
                response.ErrorCode = e.ErrorCode;
                response.ErrorDescription = e.Message;
                response.Uuid = null;
                response.Challenge = null;
                response.SignedChallenge = null;
                response.AnalyticsData = null;

                Logger.Info($"{nameof(SignChallengeException)} raised within CM.  Error description is: " + e.Message);
            }
            catch (Exception e)
            {
                // Anything else, such as a missing or malformed Origin header or an unexpected
                // pipe error, maps to ERR_INTERNAL_IN_CM.
                response.Uuid = null;
                response.Challenge = null;
                response.SignedChallenge = null;
                response.AnalyticsData = null;
                response.IsSuccess = false;
                response.ErrorDescription = e.Message;
                response.ErrorCode = ErrorCodes.ERR_INTERNAL_IN_CM;
                response.RequestTimedOut = false;
                response.RequestCancelled = false;

                Logger.Info($"{nameof(SignChallenge)} method failed.  Error description is: " + e.Message);
            }
            finally
            {
                if (operationStarted)
                {
                    InternetIAHubStateData.AddOrUpdate("operationInProgress", false, (key, oldValue) => false);
                }
            }

            return response;
        }

        /// <summary>
        /// Atomic claim of the shared flag: TryAdd succeeds on the very first call when the key is
        /// absent, and TryUpdate succeeds only when the stored value is false, so two concurrent
        /// calls cannot both get through. If both fail the value is already true and the caller
        /// gets ERR_SIGNCHALLENGE_INPROGRESS.
        /// </summary>
        private void CheckStillRunning()
        {
            if (!InternetIAHubStateData.TryAdd("operationInProgress", true) && !InternetIAHubStateData.TryUpdate("operationInProgress", true, false))
            {
                Logger.Info("Attempting to sign a new challenge when the previous attempt has not yet returned.  Returning to CM.");
                throw new SignChallengeException($"Previous {nameof(SignChallenge)} operation still in progress.", ErrorCodes.ERR_SIGNCHALLENGE_INPROGRESS);
            }
            else
            {
                InternetIAHubStateData.AddOrUpdate("operationInProgress", true, (key, oldValue) => true);
            }
        }

        /// <summary>
        /// Reads the CMS hub's own in-progress flag; an absent key counts the same as false, so
        /// signing is allowed.
        /// </summary>
        private void CheckCMSOpRunning()
        {
            if (CmsHub.InProgressStateData.TryGetValue("operationInProgress", out var operationInProgress))
            {
                if (operationInProgress)
                {
                    Logger.Info($"CMS op is running, so do NOT allow {nameof(SignChallenge)} method to go ahead.  Returning to CM.");
                    throw new SignChallengeException($"CMS operation is running, so cannot perform {nameof(SignChallenge)} method at this time.", ErrorCodes.ERR_CMS_INPROGRESS);
                }
            }

            Logger.Info($"No CMS op running, so allow {nameof(SignChallenge)} method to go ahead.");
        }

        /// <summary>
        /// The Origin header must hold an absolute URI; a missing header or a relative value makes
        /// the Uri constructor throw, which callers report as ERR_INTERNAL_IN_CM rather than access
        /// denied.
        /// </summary>
        private void CheckAccessAllowedToInternetIAHub()
        {
            var whitelistProvider = new InternetIAHubCorsPolicyProvider();
            var originUri = new Uri(Context.Headers["Origin"]);
            
            if (!whitelistProvider.IsAllowedOrigin(originUri))
            {
                throw new SignChallengeException("Access is not allowed to the CIS2 Identity Agent hub within GARRADEX Credential Management.", ErrorCodes.ERR_ACCESS_DENIED);
            }
        }

        /// <summary>
        /// A new PipeHandler per call; connect and signing timeouts arrive as
        /// SignChallengeException with ERR_NO_IA or ERR_TIMEDOUT_IN_CM.
        /// </summary>
        async private Task<IaSignChallengeResponse> CallIAAsync(string challenge)
        {
            var pipeHandler = new PipeHandler();

            return await pipeHandler.SignChallengeWithIAAsync(challenge);
        }

        /// <summary>
        /// Copies the agent's status and signature fields, attaches
        /// CentralData.CentralData.AnalyticsData, then records the agent-reported card reader and
        /// type as its CardDetails.
        /// </summary>
        SignChallengeResponse AddAnalyticsData(IaSignChallengeResponse iaSignChallengeResponse)
        {
            var response = new SignChallengeResponse()
            {
                IsSuccess = iaSignChallengeResponse.IsSuccess,
                ErrorCode = iaSignChallengeResponse.ErrorCode,
                ErrorDescription = iaSignChallengeResponse.ErrorDescription,
                RequestTimedOut = iaSignChallengeResponse.RequestTimedOut,
                RequestCancelled = iaSignChallengeResponse.RequestCancelled,
                Uuid = iaSignChallengeResponse.Uuid,
                Challenge = iaSignChallengeResponse.Challenge,
                SignedChallenge = iaSignChallengeResponse.SignedChallenge,
                AnalyticsData = CentralData.CentralData.AnalyticsData
            };

            var additionalCardDetails = new Diagnostics.Models.CardDetails
            {
                CardReader = iaSignChallengeResponse.CardReader,
                CardType = iaSignChallengeResponse.CardType
            };

            // Throws if CentralData supplies no AnalyticsData, and SignChallenge then reports
            // ERR_INTERNAL_IN_CM.
            response.AnalyticsData.CardDetails = additionalCardDetails;

            return response;
        }
    }
}
