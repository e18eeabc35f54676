/*
 * Declares the ticket operations in the DLL's own style: each returns a numeric status, handle or
 * version, and text comes back in caller-supplied StringBuilder buffers. NativeTicketApi
 * implements it, and TicketApiWrapper consumes it.
 */
using System.Text;

namespace ElbeMex.TicketAPI.Interfaces
{
    public interface ITicketApi
    {
        uint Initialize();
        void Finalize(uint handle);
        /// <summary>
        /// The caller passes the buffer's capacity as ticketBufferSize, and ticketSize is filled by
        /// the implementation.
        /// </summary>
        uint GetTicket(uint handle, StringBuilder ticketBuffer, uint ticketBufferSize, out uint ticketSize);
        uint GetNewTicket(uint handle, StringBuilder ticketBuffer, uint ticketBufferSize, out uint ticketSize);
        uint GetTicketNoAuth(uint handle, StringBuilder ticketBuffer, uint ticketBufferSize, out uint ticketSize);
        uint DestroyTicket(uint handle);
        uint GetApiVersion(uint handle, uint apiComponentType);
        uint GetLastError(uint handle);
        uint GetErrorDescription(uint handle, uint errorCode, StringBuilder buffer, uint bufferSize,
            out uint usedBufferSize);
    }
}
