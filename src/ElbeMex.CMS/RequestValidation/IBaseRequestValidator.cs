/*
 * Checks a request and returns a success flag with an error message.
 */
using ExternalServices.Model.Responses;

namespace ElbeMex.CMS.RequestValidation
{
    public interface IBaseRequestValidator
    {
        Response Validate();
    }
}
