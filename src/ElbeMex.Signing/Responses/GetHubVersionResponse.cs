/*
 * API result that adds a version string to the shared result fields.
 */
namespace ElbeMex.Signing.Responses
{
    public class GetHubVersionResponse : ApiResponse
    {
        public string Version { get; set; }
    }
}
