/*
 * Validates the cards in the assigned service provider, which must be set before calling Validate.
 */
using ExternalServices.Model.Responses;
using ElbeMex.CMS.ServiceProvider;

namespace ElbeMex.CMS.ServiceProviderValidation
{
    public interface IBaseServiceProviderValidator
    {
        IBaseServiceProvider CmsProcessServiceProvider { get; set; }
        Response Validate();
    }
}
