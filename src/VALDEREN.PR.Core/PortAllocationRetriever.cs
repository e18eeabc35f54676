/*
 * Finds the port on which a user's hub host process listens, and does the work off the calling
 * thread. It takes the user's session ids from InteropServices and goes through them in order. In
 * each session it looks, within one snapshot of running processes, for a process whose name
 * matches Resource.CredentialsManagerProcessName in any letter case. Every Process in the snapshot
 * is disposed whether the search returns or throws. If no match is found, the task fails with
 * InvalidOperationException.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using NLog;

namespace VALDEREN.PR.Core
{
    /// <summary>
    /// Finds a user's hub host: the user's sessions (WTS), the process named Resource.CredentialsManagerProcessName
    /// in one of them, and the port that process listens on (the owner-pid TCP table).
    /// </summary>
    public class PortAllocationRetriever : IPortAllocationRetriever
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public Task<int> GetCredentialsManagerPortForUser(string userName)
        {
            return Task.Run(() =>
            {
                var sessionIds = InteropServices.GetSessionIdsOfUser(userName);
                Logger.Info($"Sessions of user '{userName}': {string.Join(",", sessionIds)}.");

                var processes = Process.GetProcesses();
                try
                {
                    foreach (int sessionId in sessionIds)
                    {
                        foreach (var process in processes.Where(p => SessionOf(p) == sessionId
                            && string.Equals(InteropServices.GetProcessName(p.Id), Resource.CredentialsManagerProcessName, StringComparison.OrdinalIgnoreCase)))
                        {
                            // Only the first port listed for a process counts. An empty list
                            // yields 0, so the search moves on to the next process.
                            int port = InteropServices.GetListeningPorts(process.Id).FirstOrDefault();
                            if (port != 0)
                            {
                                Logger.Info($"Hub host of user '{userName}': process {process.Id} in session {sessionId}, port {port}.");
                                return port;
                            }
                        }
                    }
                }
                finally
                {
                    foreach (var process in processes)
                    {
                        process.Dispose();
                    }
                }

                throw new InvalidOperationException($"No {Resource.CredentialsManagerProcessName} listening in a session of user '{userName}'.");
            });
        }

        /// <summary>
        /// Reading SessionId can throw, for example once the process has exited. The failure
        /// becomes -1 so that one process cannot end the whole search.
        /// </summary>
        private static int SessionOf(Process process)
        {
            try
            {
                return process.SessionId;
            }
            catch (Exception)
            {
                return -1;
            }
        }
    }
}
