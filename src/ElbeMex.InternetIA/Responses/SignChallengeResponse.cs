/*
 * Data shapes of the hub's replies and of the identity agent's pipe reply, all sharing the status
 * fields of ApiResponse.
 */
using Diagnostics.Models;

namespace ElbeMex.InternetIA.Responses
{
    public abstract class ApiResponse
    {
        public bool IsSuccess { get; set; }
        public string ErrorDescription { get; set; }
        /// <summary>
        /// Holds an ErrorCodes value when the hub reports a failure.
        /// </summary>
        public uint ErrorCode { get; set; }
        public bool RequestCancelled { get; set; }
        public bool RequestTimedOut { get; set; }
    }

    public class SignChallengeResponse : ApiResponse
    {
        public string Uuid { get; set; }
        public string Challenge { get; set; }
        public string SignedChallenge { get; set; }
        public AnalyticsData AnalyticsData { get; set; }
    }

    /// <summary>
    /// Deserialized from the pipe; the hub copies it into SignChallengeResponse and moves CardType
    /// and CardReader into the analytics CardDetails.
    /// </summary>
    public class IaSignChallengeResponse : ApiResponse
    {
        public string Uuid { get; set; }
        public string Challenge { get; set; }
        public string SignedChallenge { get; set; }
        public string CardType { get; set; }
        public string CardReader { get; set; }
    }

    public class GetHubVersionResponse : ApiResponse
    {
        public string Version { get; set; }
    }
}
