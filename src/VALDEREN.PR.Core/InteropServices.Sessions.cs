using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using VALDEREN.PR.Core.Model.Enum;

namespace VALDEREN.PR.Core
{
    /// <summary>
    /// Users' sessions (the WTS calls declared beside), process names, and the ports a process listens on
    /// (the owner-pid TCP table).
    /// </summary>
    public static partial class InteropServices
    {
        /// <summary>
        /// WTSGetActiveConsoleSessionId returns this value when no session is attached to the
        /// console.
        /// </summary>
        private const uint NoConsoleSession = 0xFFFFFFFF;

        /// <summary>
        /// The name of a process, or null when it has ended. A .NET Framework program run by Mono ("mono X.exe")
        /// is named after its program (X), as Mono's own Process class names it.
        /// </summary>
        public static string GetProcessName(int processId)
        {
            try
            {
                using var process = Process.GetProcessById(processId);
                string name = process.ProcessName;
                // cmdline is NUL-separated. Skipping the runtime path, "mono\0--debug\0App.exe\0"
                // gives "App". With no .exe argument, the mono name is kept.
                if (!OperatingSystem.IsWindows() && name.StartsWith("mono", StringComparison.OrdinalIgnoreCase))
                {
                    string program = File.ReadAllText($"/proc/{processId}/cmdline").Split('\0').Skip(1)
                        .FirstOrDefault(a => a.EndsWith(".exe", StringComparison.OrdinalIgnoreCase));
                    name = program == null ? name : Path.GetFileNameWithoutExtension(program);
                }
                return name;
            }
            catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException || ex is IOException)
            {
                return null;
            }
        }

        /// <summary>
        /// The sessions on this machine of a user named as Windows sign-in names one (DOMAIN\user, or user),
        /// the active console session first.
        /// </summary>
        public static List<int> GetSessionIdsOfUser(string userName)
        {
            var sessionIds = new List<int>();
            // "DOMAIN\name" gives a domain and a user. A bare "name" leaves domain null, which
            // matches the user in any domain.
            string[] nameParts = userName.Split('\\');
            string domain = nameParts.Length > 1 ? nameParts[0] : null;
            string user = nameParts[nameParts.Length - 1];

            IntPtr server = WTSOpenServer(Environment.MachineName);
            if (server == IntPtr.Zero)
            {
                Logger.Error("WTSOpenServer failed.");
                // Every failure returns an empty list, not an exception.
                return sessionIds;
            }
            IntPtr sessionInfo = IntPtr.Zero;
            try
            {
                int count = 0;
                // The API requires 0 for Reserved and 1 for Version.
                if (WTSEnumerateSessions(server, 0, 1, ref sessionInfo, ref count) == 0)
                {
                    Logger.Error("WTSEnumerateSessions failed.");
                    return sessionIds;
                }

                int rowSize = Marshal.SizeOf(typeof(WTS_Session_Info));
                for (int i = 0; i < count; i++)
                {
                    // All rows sit in the single returned buffer, one struct size apart.
                    var session = Marshal.PtrToStructure<WTS_Session_Info>(sessionInfo + i * rowSize);
                    string sessionUser = QuerySessionString(server, session.SessionID, WTS_INFO_CLASS.WTSUserName);
                    string sessionDomain = QuerySessionString(server, session.SessionID, WTS_INFO_CLASS.WTSDomainName);
                    // A failed name query gives null, which never matches the user.
                    if (string.Equals(sessionUser, user, StringComparison.OrdinalIgnoreCase)
                        && (domain == null || string.Equals(sessionDomain, domain, StringComparison.OrdinalIgnoreCase)))
                    {
                        sessionIds.Add(session.SessionID);
                    }
                }
            }
            finally
            {
                // Runs on every path, including the early return, so the handle is always closed.
                WTSFreeMemory(sessionInfo);
                WTSCloseServer(server);
            }

            uint consoleSession = WTSGetActiveConsoleSessionId();
            // Remove succeeds only if the console session belongs to this user; it is then moved
            // to the front. For example, [3, 1] with console 1 becomes [1, 3].
            if (consoleSession != NoConsoleSession && sessionIds.Remove((int)consoleSession))
            {
                sessionIds.Insert(0, (int)consoleSession);
            }
            return sessionIds;
        }

        /// <summary>The ports on which a process listens (IPv4 and IPv6), lowest first.</summary>
        public static List<int> GetListeningPorts(int processId)
        {
            var v4 = GetAllTCPv4Connections().Where(x => x.State == MIB_TCP_STATE.LISTEN && x.ProcessId == processId).Select(x => (int)x.LocalPort);
            var v6 = GetAllTCPv6Connections().Where(x => x.State == MIB_TCP_STATE.LISTEN && x.ProcessId == processId).Select(x => (int)x.LocalPort);
            // Union drops a port listened on over both IPv4 and IPv6. IPv4 {8080} and IPv6 {443,
            // 8080} give [443, 8080].
            return v4.Union(v6).OrderBy(p => p).ToList();
        }

        private static string QuerySessionString(IntPtr server, int sessionId, WTS_INFO_CLASS infoClass)
        {
            IntPtr buffer = IntPtr.Zero;
            try
            {
                // ANSI text, matching the ANSI WTS_SESSION_INFO. The buffer is freed in finally
                // even when the query fails.
                return WTSQuerySessionInformation(server, sessionId, infoClass, out buffer, out _) ? Marshal.PtrToStringAnsi(buffer) : null;
            }
            finally
            {
                WTSFreeMemory(buffer);
            }
        }
    }
}
