/*
 * Result of GetHubVersion. Version holds the entry assembly's version, or an empty string on
 * failure.
 */
namespace ElbeMex.TicketAPI.Responses
{
    public class GetHubVersionResponse : ApiResponse
    {
        public string Version { get; set; }
    }
}
