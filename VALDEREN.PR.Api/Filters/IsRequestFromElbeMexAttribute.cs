using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using NLog;
using VALDEREN.PR.Core;

namespace VALDEREN.PR.Api.Filters
{
    /// <summary>
    /// Lets through only the hub host (process Core.Resource.CredentialsManagerProcessName): the process behind the
    /// caller's port is found in the owner-pid TCP table. Others get 403.
    /// </summary>
    public class IsRequestFromElbeMexAttribute : ActionFilterAttribute
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public override void OnActionExecuting(ActionExecutingContext context)
        {
            int remotePort = context.HttpContext.Connection.RemotePort;
            // 0 means no process owns the caller's port. The name then stays null, never equals
            // the expected name, and the request is refused.
            int processId = InteropServices.GetProcessIdByPortNumber(remotePort);
            string processName = processId == 0 ? null : InteropServices.GetProcessName(processId);
            if (!string.Equals(processName, Core.Resource.CredentialsManagerProcessName, System.StringComparison.OrdinalIgnoreCase))
            {
                Logger.Warn($"Refused a request from port {remotePort} (process {processId} '{processName}'): not the hub host.");
                // Setting Result ends the filter pipeline before the action runs; leaving it unset
                // lets the action run.
                context.Result = new StatusCodeResult(StatusCodes.Status403Forbidden);
            }
        }
    }
}
