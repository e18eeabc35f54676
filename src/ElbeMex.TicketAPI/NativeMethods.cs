/*
 * Binds each ticket operation to an exported function of TicketApiDLL.dll through P/Invoke, using
 * the cdecl calling convention. NativeTicketApi is the only caller shown, and it forwards its
 * arguments unchanged. Each StringBuilder parameter is marshalled as a writable character buffer
 * whose size the caller passes separately. Each out parameter receives a length that the DLL
 * reports.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace ElbeMex.TicketAPI
{
    static internal class NativeMethods
    {
        /// <summary>
        /// These exported symbols carry a leading underscore, so EntryPoint maps them to managed
        /// names without it.
        /// </summary>
        [DllImport("TicketApiDLL.dll", EntryPoint = "_TcktApi_Initialize", CallingConvention= CallingConvention.Cdecl)]
        internal static extern uint TcktApi_Initialize();

        [DllImport("TicketApiDLL.dll", EntryPoint = "_TcktApi_Finalize", CallingConvention = CallingConvention.Cdecl)]
		internal static extern void TcktApi_Finalize(uint handle);

        [DllImport("TicketApiDLL.dll", EntryPoint = "_TcktApi_getTicket", CallingConvention = CallingConvention.Cdecl)]
		internal static extern uint TcktApi_getTicket(uint handle, StringBuilder ticketBuffer, uint ticketBufferSize, out uint ticketSize);

        [DllImport("TicketApiDLL.dll", EntryPoint = "_TcktApi_getNewTicket", CallingConvention = CallingConvention.Cdecl)]
		internal static extern uint TcktApi_getNewTicket(uint handle, StringBuilder ticketBuffer, uint ticketBufferSize, out uint ticketSize);

        [DllImport("TicketApiDLL.dll", EntryPoint = "_TcktApi_getTicketNoAuth", CallingConvention = CallingConvention.Cdecl)]
		internal static extern uint TcktApi_getTicketNoAuth(uint handle, StringBuilder ticketBuffer, uint ticketBufferSize, out uint ticketSize);

        [DllImport("TicketApiDLL.dll", EntryPoint = "_TcktApi_destroyTicket", CallingConvention = CallingConvention.Cdecl)]
		internal static extern uint TcktApi_destroyTicket(uint handle);

        [DllImport("TicketApiDLL.dll", EntryPoint = "_TcktApi_GetGAVersion", CallingConvention = CallingConvention.Cdecl)]
		internal static extern uint TcktApi_GetGAVersion(uint handle, uint GAComponentType);

        /// <summary>
        /// Neither this declaration nor getErrorDescription gives an EntryPoint, so the runtime
        /// looks for an export whose name matches the method name exactly.
        /// </summary>
        [DllImport("TicketApiDLL.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern uint getLastError(uint handle);
		
		[DllImport("TicketApiDLL.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern uint getErrorDescription(uint handle, uint errorCode, StringBuilder buffer, uint bufferSize, out uint usedBufferSize);
    }
}
