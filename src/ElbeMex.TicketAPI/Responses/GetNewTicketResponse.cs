/*
 * Result of GetNewTicket. Token holds the ticket text, or an empty string on failure.
 */
namespace ElbeMex.TicketAPI.Responses
{
    public class GetNewTicketResponse : ApiResponse
    {
        public string Token { get; set; }
    }
}
