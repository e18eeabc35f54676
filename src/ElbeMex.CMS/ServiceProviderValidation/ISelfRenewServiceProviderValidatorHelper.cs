/*
 * Runs the platform checks needed before a user renews their own certificate.
 */
using ExternalServices.Model.Responses;
using ElbeMex.CMS.ServiceProvider;

namespace ElbeMex.CMS.ServiceProviderValidation
{
    public interface ISelfRenewServiceProviderValidatorHelper
    {
        Response SelfRenewPlatformChecks(BaseServiceProvider serviceProvider);
    }
}
