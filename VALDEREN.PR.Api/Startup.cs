using System;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.Extensions.DependencyInjection;
using VALDEREN.PR.Core;

namespace VALDEREN.PR.Api
{
    /// <summary>
    /// The web host's services and pipeline: the wildcard CORS service with the policy Resource.CorsPolicyName
    /// (its origins are filled by StartUpEventsHelper), the controllers, and off Windows the stand-in for
    /// Windows sign-in.
    /// </summary>
    public class Startup
    {
        /// <summary>
        /// The policy allows any header and method with credentials and starts with no origins.
        /// Until the first refresh, only AllowAllOrigin admits a cross-origin request.
        /// </summary>
        public void ConfigureServices(IServiceCollection services)
        {
            // Before AddControllers: AddCORSWithWildCardSupport registers with TryAdd.
            services.AddCORSWithWildCardSupport(options =>
                options.AddPolicy(Resource.CorsPolicyName, policy => policy.AllowAnyHeader().AllowAnyMethod().AllowCredentials()));
            // Inserted at index 0 so it is asked before the JSON formatter, which would otherwise
            // serialize the HttpResponseMessage object itself.
            services.AddControllers(options => options.OutputFormatters.Insert(0, new HttpResponseMessageOutputFormatter()));
            services.AddHttpContextAccessor();
            services.AddSingleton<IPortAllocationRetriever, PortAllocationRetriever>();
            if (!OperatingSystem.IsWindows())
            {
                services.AddAuthentication(WindowsSignInStandIn.SchemeName)
                    .AddScheme<Microsoft.AspNetCore.Authentication.AuthenticationSchemeOptions, WindowsSignInStandIn>(WindowsSignInStandIn.SchemeName, null);
            }
        }

        public void Configure(IApplicationBuilder app)
        {
            // UseCors sits between UseRouting and UseEndpoints so it sees the endpoint's
            // [EnableCors] policy.
            app.UseRouting();
            app.UseCors();
            if (!OperatingSystem.IsWindows())
            {
                // Runs before UseEndpoints so User is set when the action reads it.
                app.UseAuthentication();
            }
            app.UseEndpoints(endpoints => endpoints.MapControllers());
        }

        /// <summary>
        /// Writes an action's HttpResponseMessage (the Web API idiom of ConnectPRService) as the response itself:
        /// its status and its content.
        /// </summary>
        private sealed class HttpResponseMessageOutputFormatter : IOutputFormatter
        {
            public bool CanWriteResult(OutputFormatterCanWriteContext context) => context.Object is HttpResponseMessage;

            /// <summary>
            /// Only the status, the content type and the body are copied; other headers of the
            /// message are dropped.
            /// </summary>
            public async Task WriteAsync(OutputFormatterWriteContext context)
            {
                var message = (HttpResponseMessage)context.Object;
                HttpResponse response = context.HttpContext.Response;
                response.StatusCode = (int)message.StatusCode;
                if (message.Content != null)
                {
                    response.ContentType = message.Content.Headers.ContentType?.ToString();
                    await message.Content.CopyToAsync(response.Body);
                }
            }
        }
    }
}
