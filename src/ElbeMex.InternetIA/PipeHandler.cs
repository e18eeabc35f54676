/*
 * Client side of the named-pipe call to the identity agent: builds a per-user, per-session pipe
 * name, connects, and invokes IServerSigner.SignChallenge on the far end through a proxy that
 * serializes calls with NetJson. Connecting and signing each get their own timeout from
 * configuration, and a timeout in either phase becomes a SignChallengeException with a distinct
 * code.
 */
using ElbeMex.InternetIA.Exceptions;
using ElbeMex.InternetIA.Responses;
using NLog;
using PipeMethodCalls;
using PipeMethodCalls.NetJson;
using System;
using System.Threading;
using System.Threading.Tasks;
using CrossCutter;


namespace ElbeMex.InternetIA
{
    public class PipeHandler
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        const string PipeNamePrefix = "CIAAPipe_";

        /// <summary>
        /// For user "user1" in session "Console" this gives "CIAAPipe_user1Console"; a null part
        /// adds nothing.
        /// </summary>
        string GetPipeName()
        {
            var userName = NativeMethods.GetUserName();
            var sessionName = NativeMethods.GetSessionName();

            return PipeNamePrefix + userName + sessionName;
        }

        public async Task<IaSignChallengeResponse> SignChallengeWithIAAsync(string challenge)
        {
            var response = new IaSignChallengeResponse();

            var pipeName = GetPipeName();

            using var pipeClient = new PipeClient<IServerSigner>(new NetJsonPipeSerializer(), pipeName);

            // Create an instance of our config reader
            var reader = new ConfigReader();

            // Configured in seconds and turned into milliseconds for CancelAfter, so 5 becomes
            // 5000.
            int timeAllowedForIAConnectAttempt = (reader.GetInt32(ConfigurationKeys.CmsTimeAllowedForIAConnectAttempt)) * 1000;
            int timeAllowedForSigning = (reader.GetInt32(ConfigurationKeys.CmsTimeAllowedForSigning)) * 1000;

            CancellationTokenSource cancellationTokenSource = null;

            try
            {
                cancellationTokenSource = new CancellationTokenSource();
                cancellationTokenSource.CancelAfter(timeAllowedForIAConnectAttempt);

                await pipeClient.ConnectAsync(cancellationTokenSource.Token);
            } 
            catch (OperationCanceledException)
            {
                // Cancellation of the connect token means no server answered on the pipe within
                // the connect time.
                throw new SignChallengeException($"GARRADEX Credential Management cannot connect to Identity Agent.  Check if IA is running.", ErrorCodes.ERR_NO_IA);
            }
            finally
            {
                cancellationTokenSource.Dispose();
            }

            try
            {              
                // A new source, so the signing time starts only once the connection is made.
                cancellationTokenSource = new CancellationTokenSource();
                cancellationTokenSource.CancelAfter(timeAllowedForSigning);

                response = await pipeClient.InvokeAsync(x => x.SignChallenge(challenge), cancellationTokenSource.Token);
            }
            catch (OperationCanceledException)
            {
                // Other exceptions from the pipe leave this method unchanged and the hub reports
                // them as ERR_INTERNAL_IN_CM.
                throw new SignChallengeException($"{nameof(IServerSigner.SignChallenge)} operation timed out in CM.", ErrorCodes.ERR_TIMEDOUT_IN_CM);
            }
            finally
            {
                cancellationTokenSource.Dispose();
                pipeClient.Dispose();
            }
            
            return response;
        }
    }
}
