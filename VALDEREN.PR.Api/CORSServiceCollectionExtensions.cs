/*
 * Registers the wildcard-aware ICorsService, the default policy provider and the policy accessor
 * as transient services, plus an overload that also applies a CorsOptions setup delegate. TryAdd
 * leaves any earlier registration of the same service type in place.
 */
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using System;

namespace VALDEREN.PR.Api
{
    public static class CORSServiceCollectionExtensions
    {
        public static IServiceCollection AddCORSWithWildCardSupport(this IServiceCollection services)
        {
            if (services == null)
            {
                throw new ArgumentNullException(nameof(services));
            }
            services.AddOptions();

            // Because TryAdd skips a type that is already registered, an ICorsService added
            // earlier (for example by AddCors) stays, and the wildcard version is then not used.
            services.TryAdd(ServiceDescriptor.Transient<ICorsService, CORSServiceWildCardSupport>());
            services.TryAdd(ServiceDescriptor.Transient<ICorsPolicyProvider, DefaultCorsPolicyProvider>());
            services.TryAdd(ServiceDescriptor.Transient<ICORSPolicyAccessor, CORSPolicyAccessor>());

            return services;
        }

        public static IServiceCollection AddCORSWithWildCardSupport(this IServiceCollection services, Action<CorsOptions> setupAction)
        {
            if (services == null)
            {
                throw new ArgumentNullException(nameof(services));
            }
            if (setupAction == null)
            {
                throw new ArgumentNullException(nameof(setupAction));
            }

            AddCORSWithWildCardSupport(services);
            // Options are built lazily, so policies added by this delegate are what
            // CORSPolicyAccessor later reads through IOptions<CorsOptions>.
            services.Configure(setupAction);

            return services;
        }
    }
}
