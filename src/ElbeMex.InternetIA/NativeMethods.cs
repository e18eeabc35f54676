/*
 * Windows Terminal Services interop that reads the user name and window station name of the
 * current session on the local server; PipeHandler combines them into the pipe name. Each helper
 * asks wtsapi32 for one string, copies it into a managed string and frees the native buffer.
 */
using System;
using System.Runtime.InteropServices;

namespace ElbeMex.InternetIA
{
    internal class NativeMethods
    {
        /// <summary>
        /// Passed to native code by its integer value, which follows declaration order from 0, so
        /// members must keep this order to line up with the native WTS_INFO_CLASS values.
        /// </summary>
        internal enum WTSInfoClass
        {
            WTSInitialProgram,
            WTSApplicationName,
            WTSWorkingDirectory,
            WTSOEMId,
            WTSSessionId,
            WTSUserName,
            WTSWinStationName,
            WTSDomainName,
            WTSConnectState,
            WTSClientBuildNumber,
            WTSClientName,
            WTSClientDirectory,
            WTSClientProductId,
            WTSClientHardwareId,
            WTSClientAddress,
            WTSClientDisplay,
            WTSClientProtocolType,
            WTSIdleTime,
            WTSLogonTime,
            WTSIncomingBytes,
            WTSOutgoingBytes,
            WTSIncomingFrames,
            WTSOutgoingFrames,
            WTSClientInfo,
            WTSSessionInfo
        }

        /// <summary>
        /// Selects the session the calling process runs in.
        /// </summary>
        internal const int WTSCurrentSession = -1;

        /// <summary>
        /// With the default ANSI character set this binds to the ANSI export, which is why results
        /// are read with PtrToStringAnsi.
        /// </summary>
        [DllImport("wtsapi32.dll")]
        internal static extern bool WTSQuerySessionInformation(System.IntPtr hServer, int sessionId, WTSInfoClass wtsInfoClass, out System.IntPtr ppBuffer, out uint pBytesReturned);

        [DllImport("wtsapi32.dll", ExactSpelling = true, SetLastError = false)]
        internal static extern void WTSFreeMemory(System.IntPtr memory);

        internal static string GetSessionName()
        {
            IntPtr sessionInfo = IntPtr.Zero;
            uint bytesReturned;

            try
            {
                // IntPtr.Zero as the server handle means the local server.
                bool isSuccess = NativeMethods.WTSQuerySessionInformation(IntPtr.Zero, WTSCurrentSession, WTSInfoClass.WTSWinStationName, out sessionInfo, out bytesReturned);

                // A failed query yields null, which the pipe name concatenation treats as an empty
                // string.
                return isSuccess ? Marshal.PtrToStringAnsi(sessionInfo) : null;
            }
            finally
            {
                WTSFreeMemory(sessionInfo);
                sessionInfo = IntPtr.Zero; // prevent double free
            }
        }

        internal static string GetUserName()
        {
            IntPtr userNameBuffer = IntPtr.Zero;
            uint bytesReturned;

            try
            {
                bool isSuccess = WTSQuerySessionInformation(IntPtr.Zero, WTSCurrentSession, WTSInfoClass.WTSUserName, out userNameBuffer, out bytesReturned);

                return isSuccess ? Marshal.PtrToStringAnsi(userNameBuffer) : null;
            }
            finally
            {
                WTSFreeMemory(userNameBuffer);
                userNameBuffer = IntPtr.Zero; // prevent double free
            }
        }
    }
}
