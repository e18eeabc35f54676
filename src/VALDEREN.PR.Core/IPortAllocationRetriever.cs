using System.Threading.Tasks;

namespace VALDEREN.PR.Core
{
    /// <summary>
    /// Finds the port on which a user's own credential manager (the hub host) listens.
    /// </summary>
    public interface IPortAllocationRetriever
    {
        /// <summary>
        /// The result is a TCP port number for the named user.
        /// </summary>
        Task<int> GetCredentialsManagerPortForUser(string userName);
    }
}
