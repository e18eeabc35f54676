/*
 * Result type shared by the three secure hub calls. Token holds the encrypted and encoded ticket.
 */
namespace ElbeMex.TicketAPI.Responses
{
    public class GetTicketSecureResponse : ApiResponse
    {
        public string Token { get; set; }
    }
}
