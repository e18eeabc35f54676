/*
 * Contract for reading the application's CORS policy and for replacing the origins of a named
 * policy.
 */
using Microsoft.AspNetCore.Cors.Infrastructure;

namespace VALDEREN.PR.Api
{
    public interface ICORSPolicyAccessor
    {
        CorsPolicy GetPolicy();
        void AddOrigin(string policyName, string[] origins);
    }
}
