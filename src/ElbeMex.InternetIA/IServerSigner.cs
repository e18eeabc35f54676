using ElbeMex.InternetIA.Responses;

namespace ElbeMex.InternetIA
{
    /// <summary>
    /// The signed result and card details come back together in one IaSignChallengeResponse.
    /// </summary>
    public interface IServerSigner
    {
        /// <summary>
        /// Signs the given challenge.
        /// </summary>
        IaSignChallengeResponse SignChallenge(string challenge);
    }
}
