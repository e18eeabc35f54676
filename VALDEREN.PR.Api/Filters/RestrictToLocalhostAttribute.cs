/*
 * Refuses any caller whose remote address is not loopback by setting a 403 result before the
 * action runs, and logs the refused address.
 */
using Microsoft.AspNetCore.Http;
using System.Net;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using NLog;

namespace VALDEREN.PR.Api.Filters
{
    /// <summary>
    /// Lets only callers on this machine (a loopback address) through; others get 403.
    /// </summary>
    public class RestrictToLocalhostAttribute : ActionFilterAttribute
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public override void OnActionExecuting(ActionExecutingContext context)
        {
            IPAddress remoteAddress = context.HttpContext.Connection.RemoteIpAddress;
            // A connection with no remote address is refused along with non-loopback ones;
            // IsLoopback accepts 127.x.x.x and ::1.
            if (remoteAddress == null || !IPAddress.IsLoopback(remoteAddress))
            {
                Logger.Warn($"Refused a request from {remoteAddress}: not a local caller.");
                // Setting Result short-circuits the pipeline, so the action never runs.
                context.Result = new StatusCodeResult(StatusCodes.Status403Forbidden);
            }
        }
    }
}
