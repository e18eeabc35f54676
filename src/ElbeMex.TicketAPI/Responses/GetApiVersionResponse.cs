/*
 * Result of GetApiVersion. Version is zero when the call fails.
 */
namespace ElbeMex.TicketAPI.Responses
{
    public class GetApiVersionResponse : ApiResponse
    {
        public uint Version { get; set; }
    }
}
