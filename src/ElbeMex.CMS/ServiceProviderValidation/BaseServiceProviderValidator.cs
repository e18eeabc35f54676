/*
 * Abstract base for the card validators below: each subclass sets the shared helper, reads the
 * assigned CmsProcessServiceProvider and reports the result of Validate as a Response.
 */
using ExternalServices.Model.Responses;
using ElbeMex.CMS.ServiceProvider;

namespace ElbeMex.CMS.ServiceProviderValidation
{
    public abstract class BaseServiceProviderValidator : IBaseServiceProviderValidator
    {
        protected IServiceProviderValidatorHelper _serviceProviderValidatorHelper;
        public IBaseServiceProvider CmsProcessServiceProvider { get; set; }
        public abstract Response Validate();
    }

}
