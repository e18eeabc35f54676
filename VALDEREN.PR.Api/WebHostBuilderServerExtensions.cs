using System;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.HttpSys;

namespace VALDEREN.PR.Api
{
    /// <summary>
    /// http.sys exists only on Windows: elsewhere the web host runs on Kestrel, on the same URL.
    /// </summary>
    public static class WebHostBuilderServerExtensions
    {
        public static IWebHostBuilder UseHttpSysOrKestrel(this IWebHostBuilder builder, Action<HttpSysOptions> options = null)
        {
            if (!OperatingSystem.IsWindows())
            {
                return builder.UseKestrel();
            }
            return options == null ? builder.UseHttpSys() : builder.UseHttpSys(options);
        }
    }
}
