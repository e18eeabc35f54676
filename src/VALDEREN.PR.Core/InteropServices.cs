/*
 * Reads the Windows TCP connection tables through GetExtendedTcpTable to find which local ports
 * are in use and which process owns a port. Native rows are copied into the private row structs,
 * whose layout must match the native rows field for field, and the generic GetTCPConnections
 * serves both IPv4 and IPv6. GetAllTCPConnections merges the local ports of both families,
 * GetProcessIdByPortNumber searches IPv4 rows first and then IPv6, and CheckPortNumberAssigned
 * combines the two and logs the owner of a busy port. Each native buffer is allocated per call and
 * freed before returning.
 */
using NLog;

using System;
using System.Net;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Collections.Generic;
using VALDEREN.PR.Exceptions;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using VALDEREN.PR.Core.Model;
using VALDEREN.PR.Core.Model.Enum;
using System.Security.Principal;
using System.Diagnostics;

namespace VALDEREN.PR.Core
{
    [ExcludeFromCodeCoverage]
    public static partial class InteropServices
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        #region Private Members

        /// <summary>
        /// One native IPv4 row with its owning process: state, local address, local port, remote
        /// address, remote port and process id, each four bytes, so field order here is the
        /// marshalling order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MIB_TCPRow_Owner_PID
        {
            public uint state;
            public uint localAddr;
            /// <summary>
            /// A port arrives as four bytes, with the port in network byte order in the first two
            /// and the last two unused.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] localPort;
            public uint remoteAddr;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] remotePort;
            public uint owningPid;

            public uint ProcessId { get => owningPid; }
            /// <summary>
            /// The address is already in network byte order, which is how IPAddress(long) takes it.
            /// </summary>
            public IPAddress LocalAddress => new IPAddress(localAddr);
            /// <summary>
            /// Swapping the first two bytes turns network order into the little-endian order
            /// BitConverter reads on a little-endian host: port 8080 (0x1F90) is stored as 1F 90,
            /// reordered to 90 1F and read back as 8080.
            /// </summary>
            public ushort LocalPort => BitConverter.ToUInt16(new byte[2] { localPort[1], localPort[0] }, 0);
            public IPAddress RemoteAddress => new IPAddress(remoteAddr);
            public ushort RemotePort => BitConverter.ToUInt16(new byte[2] { remotePort[1], remotePort[0] }, 0);
            public MIB_TCP_STATE State => (MIB_TCP_STATE)state;
        }

        /// <summary>
        /// One native IPv6 row: a 16-byte address and a scope id for each end, then state and
        /// process id; state comes after the addresses here, unlike the IPv4 row.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MIB_TCP6Row_Owner_PID
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public byte[] localAddr;
            public uint localScopeId;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] localPort;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public byte[] remoteAddr;
            public uint remoteScopeId;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] remotePort;
            public uint state;
            public uint owningPid;

            public uint ProcessId { get => owningPid; }
            public long LocalScopeId => localScopeId;
            public IPAddress LocalAddress => new IPAddress(localAddr, LocalScopeId);
            /// <summary>
            /// Same byte swap as the IPv4 row, done with Take and Reverse.
            /// </summary>
            public ushort LocalPort => BitConverter.ToUInt16(localPort.Take(2).Reverse().ToArray(), 0);

            public long RemoteScopeId => remoteScopeId;
            public IPAddress RemoteAddress => new IPAddress(remoteAddr, RemoteScopeId);
            public ushort RemotePort => BitConverter.ToUInt16(remotePort.Take(2).Reverse().ToArray(), 0);
            public MIB_TCP_STATE State => (MIB_TCP_STATE)state;
        }

        /// <summary>
        /// Only dwNumEntries is read from this struct; the one-element array just marks where rows
        /// begin, and rows are read by pointer arithmetic in GetTCPConnections.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        [Obfuscation(Feature = "renaming")]
        private struct MIB_TCPTable_Owner_PID
        {
            public uint dwNumEntries;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1, ArraySubType = UnmanagedType.Struct)]
            public MIB_TCPRow_Owner_PID[] table;
        }

        [StructLayout(LayoutKind.Sequential)]
        [Obfuscation(Feature = "renaming")]
        private struct MIB_TCP6Table_Owner_PID
        {
            public uint dwNumEntries;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1, ArraySubType = UnmanagedType.Struct)]
            public MIB_TCP6Row_Owner_PID[] table;
        }

        /// <summary>
        /// Values are implicit 0 through 8, so the order must stay as is; TCP_TABLE_OWNER_PID_ALL
        /// is 5 and asks for listening and connected rows together with process ids.
        /// </summary>
        private enum TCP_TABLE_CLASS : int
        {
            TCP_TABLE_BASIC_LISTENER,
            TCP_TABLE_BASIC_CONNECTIONS,
            TCP_TABLE_BASIC_ALL,
            TCP_TABLE_OWNER_PID_LISTENER,
            TCP_TABLE_OWNER_PID_CONNECTIONS,
            TCP_TABLE_OWNER_PID_ALL,
            TCP_TABLE_OWNER_MODULE_LISTENER,
            TCP_TABLE_OWNER_MODULE_CONNECTIONS,
            TCP_TABLE_OWNER_MODULE_ALL
        }

        /// <summary>
        /// The native API sees the implicit values counted from 0, so members must not be
        /// reordered.
        /// </summary>
        private enum WTS_CONNECTSTATE_CLASS : int
        {
            WTSActive,              // User logged on to WinStation
            WTSConnected,           // WinStation connected to client
            WTSConnectQuery,        // In the process of connecting to client
            WTSShadow,              // Shadowing another WinStation
            WTSDisconnected,        // WinStation logged on without client
            WTSIdle,                // Waiting for client to connect
            WTSListen,              // WinStation is listening for connection
            WTSReset,               // WinStation is being reset
            WTSDown,                // WinStation is down due to error
            WTSInit                 // WinStation in initialization
        }

        private enum WTS_INFO_CLASS : int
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
            WTSClientProtocolType
        }

        /// <summary>
        /// The WTS_SESSION_INFO structure contains information about 
        /// the specified session.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WTS_Session_Info
        {
            public Int32 SessionID;

            [MarshalAs(UnmanagedType.LPStr)]
            public String pWinStationName;

            public WTS_CONNECTSTATE_CLASS State;
        }

        private const int AF_INET = 2;    // IP_v4 = System.Net.Sockets.AddressFamily.InterNetwork
        private const int AF_INET6 = 23;   // IP_v6 = System.Net.Sockets.AddressFamily.InterNetworkV6

        /// <summary>
        /// Called twice per table: first with a null buffer so dwOutBufLen reports the needed size,
        /// then with a buffer of that size; zero means success, and sort set to true asks for
        /// ordered rows.
        /// </summary>
        [DllImport("iphlpapi.dll", SetLastError = true)]
        private static extern uint GetExtendedTcpTable(IntPtr pTcpTable, ref int dwOutBufLen, bool sort, int ipVersion, TCP_TABLE_CLASS tblClass, uint reserved = 0);

        [DllImport("wtsapi32.dll")]
        private static extern IntPtr WTSOpenServer([MarshalAs(UnmanagedType.LPStr)] String pServerName);

        [DllImport("wtsapi32.dll")]
        private static extern void WTSCloseServer(IntPtr hServer);

        [DllImport("wtsapi32.dll")]
        private static extern Int32 WTSEnumerateSessions(
                    IntPtr hServer,
                    [MarshalAs(UnmanagedType.U4)] Int32 Reserved,
                    [MarshalAs(UnmanagedType.U4)] Int32 Version,
                    ref IntPtr ppSessionInfo,
                    [MarshalAs(UnmanagedType.U4)] ref Int32 pCount);

        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr pMemory);

        [DllImport("wtsapi32.dll")]
        private static extern bool WTSQuerySessionInformation(
          System.IntPtr hServer, int sessionId, WTS_INFO_CLASS wtsInfoClass, out System.IntPtr ppBuffer, out uint pBytesReturned);

        [DllImport("kernel32.dll")]
        static extern uint WTSGetActiveConsoleSessionId();

        #endregion


        #region Public Methods

        /// <summary>
        /// Each row is reduced to its local port, dropping remote ends and states; a port listed
        /// several times yields several entries unless TCPPortDetails equality lets Union merge
        /// them.
        /// </summary>
        public static List<TCPPortDetails> GetAllTCPConnections()
        {
            var allAvailableTCPPorts = new List<TCPPortDetails>();

            var allTCPv4Connections = GetAllTCPv4Connections()
                ?.Select(x => new TCPPortDetails() { LocalPort = Convert.ToInt32(x.LocalPort) })
                .ToList();

            var allTCPv6Connections = GetAllTCPv6Connections()
                ?.Select(x => new TCPPortDetails() { LocalPort = Convert.ToInt32(x.LocalPort) })
                .ToList();

            allAvailableTCPPorts.AddRange(allTCPv4Connections?.Union(allTCPv6Connections));
            return allAvailableTCPPorts;
        }

        /// <summary>
        /// Returns 0 when neither family has a row with this local port; a port found only in the
        /// IPv6 table gives 0 from the IPv4 search and then the IPv6 owner.
        /// </summary>
        public static int GetProcessIdByPortNumber(int portNumber)
        {
            var processId = 0;
            //Check in IP_v4
            processId = GetProcessIdByIPvPortNumber(portNumber, AF_INET);

            //if not found checks in IP_v6
            if (processId == 0)
            {
                processId = GetProcessIdByIPvPortNumber(portNumber, AF_INET6);
            }

            return processId;
        }

        public static bool CheckPortNumberAssigned(int portNumber)
        {
            // Rows in any state count, so a port held by a listener or by an established or
            // closing connection is reported as used.
            var isPortUsed = GetAllTCPConnections().Any(x => x.LocalPort == portNumber);
            if (isPortUsed)
            {
                // The tables are read again here, so the process id can be 0 if the connection
                // closed between the two reads.
                int processId = GetProcessIdByPortNumber(portNumber);
                var processName = GetProcessName(processId);
                Logger.Info(string.Format(InfoMessages.AnotherProcessUsed, Convert.ToString(processId), processName, Convert.ToString(portNumber)));
            }
            return isPortUsed;
        }

        #endregion

        #region Helper Methods

        private static List<MIB_TCPRow_Owner_PID> GetAllTCPv4Connections()
        {
            return GetTCPConnections<MIB_TCPRow_Owner_PID, MIB_TCPTable_Owner_PID>(AF_INET);
        }

        private static List<MIB_TCP6Row_Owner_PID> GetAllTCPv6Connections()
        {
            return GetTCPConnections<MIB_TCP6Row_Owner_PID, MIB_TCP6Table_Owner_PID>(AF_INET6);
        }

        /// <summary>
        /// To Get a list of TCP IP Version from both IP_4 and IP_6.
        /// Example : GetTCPConnections<MIB_TCPRow_Owner_PID, MIB_TCPTable_Owner_PID> ( IP_4 );
        /// The above mentioned call will gives a list of all tcp connections with IP_4 version.
        /// </summary>
        private static List<IPR> GetTCPConnections<IPR, IPT>(int ipVersion)
        {
            IPR[] tableRows;
            int buffSize = 0;
            // IPT is unconstrained, so the count is fetched by reflection; the field must keep the
            // name dwNumEntries in both table structs.
            var dwNumEntriesField = typeof(IPT).GetField("dwNumEntries");

            // how much memory do we need?
            GetExtendedTcpTable(IntPtr.Zero, ref buffSize, true, ipVersion, TCP_TABLE_CLASS.TCP_TABLE_OWNER_PID_ALL);
            // buffSize now holds the size reported by the first call; this unmanaged block is
            // released in the finally block, even on the early return below.
            IntPtr tcpTablePtr = Marshal.AllocHGlobal(buffSize);
            try
            {
                // A nonzero result, such as a table that grew after the size query, gives an empty
                // list rather than an exception.
                if (GetExtendedTcpTable(tcpTablePtr, ref buffSize, true, ipVersion, TCP_TABLE_CLASS.TCP_TABLE_OWNER_PID_ALL) != 0)
                {
                    return new List<IPR>();
                }

                var tab = (IPT)Marshal.PtrToStructure(tcpTablePtr, typeof(IPT));
                int rowStructSize = Marshal.SizeOf(typeof(IPR));
                //Get the number of entries in the table
                uint numEntries = (uint)dwNumEntriesField.GetValue(tab);
                // One row per entry follows the count; with 0 entries the loop reads nothing.
                tableRows = new IPR[numEntries];

                // Rows start right after the four-byte count and each step advances by the
                // marshalled row size, 24 bytes for an IPv4 row, so row i sits at pointer + 4 + 24
                // × i.
                IntPtr rowPtr = (IntPtr)((long)tcpTablePtr + 4);
                for (int i = 0; i < numEntries; i++)
                {
                    IPR tcpRow = (IPR)Marshal.PtrToStructure(rowPtr, typeof(IPR));
                    tableRows[i] = tcpRow;
                    rowPtr = (IntPtr)((long)rowPtr + rowStructSize);   // next entry
                }
            }
            catch
            {
                throw;
            }
            finally
            {
                Marshal.FreeHGlobal(tcpTablePtr);
            }
            return tableRows?.ToList() ?? new List<IPR>();
        }

        /// <summary>
        /// To GetProcessId by Port Number and IP Version i.e., IP_v4(AF_INET) or IP_v6(AF_INET6)
        /// </summary>
        /// <param name="portNumber"></param> Port Number
        /// <param name="ipVersion"></param> IP Version can be IP_v4 or IP_v6
        private static int GetProcessIdByIPvPortNumber(int portNumber, int ipVersion)
        {
            MIB_TCPRow_Owner_PID[] tableRows;
            int buffSize = 0;
            // IPv6 goes through the generic reader; when no row matches, FirstOrDefault returns a
            // default row whose ProcessId is 0.
            if (ipVersion == AF_INET6)
                return Convert.ToInt32(GetAllTCPv6Connections().FirstOrDefault(x => x.LocalPort == portNumber).ProcessId);

            // how much memory do we need?
            GetExtendedTcpTable(IntPtr.Zero, ref buffSize, true, ipVersion, TCP_TABLE_CLASS.TCP_TABLE_OWNER_PID_ALL);
            // Same size query and allocation as GetTCPConnections, but this path reads IPv4 rows
            // itself and stops at the first match.
            IntPtr tcpTablePtr = Marshal.AllocHGlobal(buffSize);
            try
            {
                if (GetExtendedTcpTable(tcpTablePtr, ref buffSize, true, AF_INET, TCP_TABLE_CLASS.TCP_TABLE_OWNER_PID_ALL) != 0)
                {
                    return 0;
                }

                var tab = (MIB_TCPTable_Owner_PID)Marshal.PtrToStructure(tcpTablePtr, typeof(MIB_TCPTable_Owner_PID));
                // Marshal.SizeOf of the uint count is 4, the same offset GetTCPConnections uses.
                IntPtr rowPtr = (IntPtr)((long)tcpTablePtr + Marshal.SizeOf(tab.dwNumEntries));
                tableRows = new MIB_TCPRow_Owner_PID[tab.dwNumEntries];

                for (int i = 0; i < tab.dwNumEntries; i++)
                {
                    MIB_TCPRow_Owner_PID tcpRow = (MIB_TCPRow_Owner_PID)Marshal.PtrToStructure(rowPtr, typeof(MIB_TCPRow_Owner_PID));
                    tableRows[i] = tcpRow;
                    rowPtr = (IntPtr)((long)rowPtr + Marshal.SizeOf(tcpRow));   // next entry
                    // The first row with this local port wins, whatever its state or addresses.
                    if (tcpRow.LocalPort == portNumber)
                    {
                        return Convert.ToInt32(tcpRow.ProcessId);
                    }
                }
            }
            catch
            {
                throw;
            }
            finally
            {
                // Runs on every exit, including the early returns for a failed call or a match.
                Marshal.FreeHGlobal(tcpTablePtr);
            }
            // Reached when no row matches or the table has no entries.
            return 0;
        }
        #endregion

    }
}
