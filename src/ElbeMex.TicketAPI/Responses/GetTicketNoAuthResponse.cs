/*
 * Result of GetTicketNoAuth. Token holds the ticket text, or an empty string on failure.
 */
namespace ElbeMex.TicketAPI.Responses
{
    public class GetTicketNoAuthResponse : ApiResponse
    {
        public string Token { get; set; }
    }
}
