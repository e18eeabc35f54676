/*
 * Base result: a success flag plus an integer error code and message.
 */
namespace ExternalServices.Model.Responses
{
    public class Response
    {
        public bool IsSuccess { get; set; }
        public int ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
    }
}
