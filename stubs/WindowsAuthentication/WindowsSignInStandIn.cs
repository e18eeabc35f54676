// Stands in for Windows sign-in (NTLM/Negotiate through http.sys), which exists only on Windows: used off Windows
// only. It signs the caller in under the user name that the request names in an "Authorization: Basic" header
// (e.g. curl -u alice:), as Windows names a user: DOMAIN\user, with this machine's name as the domain when the
// request gives none. There is no password check: Windows' own check is what cannot be had here. A request naming
// no user stays anonymous.
using System;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace VALDEREN.PR.Api
{
    public class WindowsSignInStandIn : AuthenticationHandler<AuthenticationSchemeOptions>
    {
        public const string SchemeName = "Windows";

        public WindowsSignInStandIn(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder)
            : base(options, logger, encoder)
        {
        }

        protected override Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            if (!AuthenticationHeaderValue.TryParse(Request.Headers.Authorization, out var header)
                || !string.Equals(header.Scheme, "Basic", StringComparison.OrdinalIgnoreCase) || header.Parameter == null)
            {
                return Task.FromResult(AuthenticateResult.NoResult());
            }

            string credentials;
            try
            {
                credentials = Encoding.UTF8.GetString(Convert.FromBase64String(header.Parameter));
            }
            catch (FormatException)
            {
                return Task.FromResult(AuthenticateResult.Fail("The Basic credentials are not base64."));
            }

            string user = credentials.Split(':')[0];
            if (user.Length == 0)
            {
                return Task.FromResult(AuthenticateResult.NoResult());
            }
            string name = user.Contains('\\') ? user : Environment.MachineName + "\\" + user;
            var identity = new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, name) }, SchemeName);
            return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), SchemeName)));
        }
    }
}
