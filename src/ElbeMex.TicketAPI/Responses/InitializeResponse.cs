/*
 * Result of Initialize. Handle holds the native session handle, or zero on failure.
 */
namespace ElbeMex.TicketAPI.Responses
{
    public class InitializeResponse : ApiResponse
    {
        public uint Handle { get; set; }
    }
}
