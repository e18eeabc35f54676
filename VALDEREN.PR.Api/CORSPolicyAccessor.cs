/*
 * Wraps the injected CorsOptions so the policy named by Resource.CorsPolicyName can be read, and
 * so the origin list of a named policy can be replaced while the app runs. A static service
 * provider, assigned in Program once the web host is built, lets code outside dependency injection
 * fetch an accessor through GetInstance. A static flag is raised while origins are being
 * rewritten.
 */
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using System;

namespace VALDEREN.PR.Api
{
    public class CORSPolicyAccessor : ICORSPolicyAccessor
    {
        /// <summary>
        /// Set here for the span of AddOrigin and also by the timer in StartUpEventsHelper; it is a
        /// plain public static field with no locking around it.
        /// </summary>
        public static bool IsOriginUpdating = false;
        public static IServiceProvider serviceProvider;

        private readonly IOptions<CorsOptions> corsOptions;
        public CORSPolicyAccessor(IOptions<CorsOptions> options)
        {
            if (options == null)
            {
                throw new ArgumentNullException(nameof(options));
            }
            corsOptions = options;
        }

        public CorsPolicy GetPolicy()
        {
            // Yields null when the options or their value are null, or when no policy with that
            // name was registered.
            return corsOptions?.Value?.GetPolicy(Resource.CorsPolicyName);
        }

        public void AddOrigin(string policyName, string[] origins)
        {
            try
            {
                IsOriginUpdating = true;
                var policy = corsOptions?.Value?.GetPolicy(policyName);
                // The old origins are cleared only when the new list is non-empty, so an empty
                // array leaves the current origins in place; a null array throws
                // NullReferenceException here, which the catch turns back into a cleared flag and
                // a rethrow.
                if (origins.Length > 0)
                {
                    policy?.Origins?.Clear();
                }
                foreach(var item in origins)
                {
                    // Convert.ToBoolean(null) is false, so a missing policy or Origins collection
                    // reads as "not present" and the Add below does nothing; repeated entries in
                    // origins are added only once.
                    if (!Convert.ToBoolean(policy?.Origins?.Contains(item)))
                    {
                        policy?.Origins?.Add(item);
                    }
                }
                IsOriginUpdating = false;
            }
            catch
            {
                IsOriginUpdating = false;
                throw;
            }
         }

        public static ICORSPolicyAccessor GetInstance()
        {
            // Yields null when serviceProvider has not been assigned yet; otherwise
            // GetRequiredService throws if no ICORSPolicyAccessor is registered.
            return (ICORSPolicyAccessor)serviceProvider?.GetRequiredService(typeof(ICORSPolicyAccessor));

        }
    }
}
