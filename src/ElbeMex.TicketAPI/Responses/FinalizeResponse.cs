/*
 * Result of Finalize, which carries only the inherited success and error fields.
 */
namespace ElbeMex.TicketAPI.Responses
{
    public class FinalizeResponse : ApiResponse
    {
    }
}
