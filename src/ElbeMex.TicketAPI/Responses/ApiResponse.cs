/*
 * Shared success flag, error description and numeric error code carried by every hub response.
 */
namespace ElbeMex.TicketAPI.Responses
{
    public abstract class ApiResponse
    {
        public bool IsSuccess { get; set; }
        public string ErrorDescription { get; set; }
        public uint ErrorCode { get; set; }
    }
}
