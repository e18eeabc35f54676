/*
 * Result of GetTicket. Token holds the ticket text, or an empty string on failure.
 */
namespace ElbeMex.TicketAPI.Responses
{
    public class GetTicketResponse : ApiResponse
    {
        public string Token { get; set; }
    }
}
