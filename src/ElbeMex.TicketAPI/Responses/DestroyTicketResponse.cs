/*
 * Result of DestroyTicket, which carries only the inherited success and error fields.
 */
namespace ElbeMex.TicketAPI.Responses
{
    public class DestroyTicketResponse : ApiResponse
    {
    }
}
