/*
 * Adapts the static P/Invoke declarations to ITicketApi, so that TicketApiWrapper can be given a
 * different ITicketApi instead of calling the DLL directly. Every method is a one-line
 * pass-through with no checking. Handles, buffers and return codes go to and from the DLL
 * unchanged, and the caller decides what each code means.
 */
using System.Text;
using ElbeMex.TicketAPI.Interfaces;

namespace ElbeMex.TicketAPI
{
    public class NativeTicketApi : ITicketApi
    {
        public uint Initialize()
        {
            return NativeMethods.TcktApi_Initialize();
        }

        /// <summary>
        /// This method takes a handle, so it is an ordinary method unrelated to object
        /// finalization, and the garbage collector never calls it.
        /// </summary>
        public void Finalize(uint handle)
        {
            NativeMethods.TcktApi_Finalize(handle);
        }

        public uint GetTicket(uint handle, StringBuilder ticketBuffer, uint ticketBufferSize, out uint ticketSize)
        {
            return NativeMethods.TcktApi_getTicket(handle, ticketBuffer, ticketBufferSize, out ticketSize);
        }

        public uint GetNewTicket(uint handle, StringBuilder ticketBuffer, uint ticketBufferSize, out uint ticketSize)
        {
            return NativeMethods.TcktApi_getNewTicket(handle, ticketBuffer, ticketBufferSize, out ticketSize);
        }

        public uint GetTicketNoAuth(uint handle, StringBuilder ticketBuffer, uint ticketBufferSize, out uint ticketSize)
        {
            return NativeMethods.TcktApi_getTicketNoAuth(handle, ticketBuffer, ticketBufferSize, out ticketSize);
        }

        public uint DestroyTicket(uint handle)
        {
            return NativeMethods.TcktApi_destroyTicket(handle);
        }

        /// <summary>
        /// Maps the interface's version call to the DLL's TcktApi_GetGAVersion export, passing the
        /// component type through as is.
        /// </summary>
        public uint GetApiVersion(uint handle, uint apiComponentType)
        {
            return NativeMethods.TcktApi_GetGAVersion(handle, apiComponentType);
        }

        public uint GetLastError(uint handle)
        {
            return NativeMethods.getLastError(handle);
        }

        public uint GetErrorDescription(uint handle, uint errorCode, StringBuilder buffer, uint bufferSize, out uint usedBufferSize)
        {
            return NativeMethods.getErrorDescription(handle, errorCode, buffer, bufferSize, out usedBufferSize);
        }
    }
}
