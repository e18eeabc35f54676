/*
 * Adds a typed Data payload to Response's success flag and error fields.
 */
namespace ExternalServices.Model.Responses
{
    public class DataResponse<T> : Response
    {
        public T Data { get; set; }
    }
}
