/*
 * Converts ITicketApi's status-code style into returned strings and values, throwing exceptions
 * for the hub on failure. Each method checks the native result against a failure value. On
 * failure, it asks the same ITicketApi for the last error code and its description, then throws
 * TicketApiException. Each ticket call allocates a fresh StringBuilder with MAX_TOKEN_SIZE
 * capacity and passes that capacity to the DLL as the buffer size.
 */
using System.Text;
using ElbeMex.TicketAPI.Interfaces;

namespace ElbeMex.TicketAPI
{
    public class TicketApiWrapper : ITicketApiWrapper
    {
        /// <summary>
        /// Status that the ticket and destroy calls return on success; any other value counts as
        /// failure.
        /// </summary>
        private const uint OK = 0;
        /// <summary>
        /// Handle value that marks a failed Initialize.
        /// </summary>
        private const uint INITIALIZATION_FAILED = 0;
        /// <summary>
        /// Version value taken to mean the version query failed.
        /// </summary>
        private const uint GET_GA_VERSION_FAILED = 0;
        /// <summary>
        /// Character capacity of every ticket buffer and error-description buffer.
        /// </summary>
        private const int MAX_TOKEN_SIZE = 30000;

        private readonly ITicketApi _ticketApi;

        public TicketApiWrapper()
        {
            _ticketApi = new NativeTicketApi();
        }

        /// <summary>
        /// Accepts any ITicketApi in place of NativeTicketApi.
        /// </summary>
        public TicketApiWrapper(ITicketApi ticketApi)
        {
            _ticketApi = ticketApi;
        }

        public uint TicketApiInitialize()
        {
            uint handle = _ticketApi.Initialize();
            if (handle == INITIALIZATION_FAILED)
            {
                ThrowApiException(handle);
            }

            return handle;
        }

        public void TicketApiFinalize(uint handle)
        {
            _ticketApi.Finalize(handle);
        }

        /// <summary>
        /// Reads the ticket into a 30000-character buffer and returns the buffer's text when the
        /// status is OK. The reported ticketSize is not read, so the result is whatever text the
        /// DLL left in the buffer.
        /// </summary>
        public string GetTicket(uint handle)
        {
            uint ticketSize;
            var ticketBuffer = new StringBuilder(MAX_TOKEN_SIZE);
            string ticket = string.Empty;
            
            if (_ticketApi.GetTicket(handle, ticketBuffer, (uint)ticketBuffer.Capacity, out ticketSize) == OK)
            {
                ticket = ticketBuffer.ToString();
            }
            else
            {
                // ThrowApiException always throws, so the empty initial value is never returned on
                // this path.
                ThrowApiException(handle);
            }
            
            return ticket;
        }

        public string GetNewTicket(uint handle)
        {
            uint ticketSize;
            var ticketBuffer = new StringBuilder(MAX_TOKEN_SIZE);
            string ticket = string.Empty;
            
            if (_ticketApi.GetNewTicket(handle, ticketBuffer, (uint)ticketBuffer.Capacity, out ticketSize) == OK)
            {
                ticket = ticketBuffer.ToString();
            }
            else
            {
                ThrowApiException(handle);
            }
            
            return ticket;
        }

        public string GetTicketNoAuth(uint handle)
        {
            uint ticketSize;
            var ticketBuffer = new StringBuilder(MAX_TOKEN_SIZE);
            string ticket = string.Empty;
            
            if (_ticketApi.GetTicketNoAuth(handle, ticketBuffer, (uint)ticketBuffer.Capacity, out ticketSize) == OK)
            {
                ticket = ticketBuffer.ToString();
            }
            else
            {
                ThrowApiException(handle);
            }
            
            return ticket;
        }

        /// <summary>
        /// The DLL reports failure with any nonzero status, and nothing is returned on success.
        /// </summary>
        public void DestroyTicket(uint handle)
        {
            var retVal = _ticketApi.DestroyTicket(handle);
    
            if (retVal != OK)
            {
                ThrowApiException(handle);
            }
        }

        public uint GetApiVersion(uint handle, uint apiComponentType)
        {
            uint version = _ticketApi.GetApiVersion(handle, apiComponentType);
            if (version == GET_GA_VERSION_FAILED)
            {
                ThrowApiException(handle);
            }
            
            return version;
        }

        /// <summary>
        /// Never returns normally. It must run right after the failing call on the same handle,
        /// because it asks the DLL for its last error instead of using the status just returned.
        /// The description call's own status is ignored, so the message is whatever text the buffer
        /// holds, which may be empty.
        /// </summary>
        private void ThrowApiException(uint handle)
        {
            var errorCode = _ticketApi.GetLastError(handle);
            var errorBuffer = new StringBuilder(MAX_TOKEN_SIZE);
            uint bufferSize;
            _ticketApi.GetErrorDescription(handle, errorCode, errorBuffer, (uint)errorBuffer.Capacity, out bufferSize);
            throw new TicketApiException(errorCode, errorBuffer.ToString());
        }
    }
}
