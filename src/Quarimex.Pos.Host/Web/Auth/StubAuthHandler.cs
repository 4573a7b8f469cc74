/*
 * Authentication handler that accepts every request without inspecting it. It returns a principal
 * with one NameIdentifier claim whose value is empty, issued under the scheme name it was
 * registered with.
 */
using System.Security.Claims;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Quarimex.Pos.Host.Web.Auth
{
    public class StubAuthHandler : AuthenticationHandler<StubAuthSchemeOptions>
    {
        public const string StubAuthScheme = "Stub";
        /// <summary>
        /// Pattern text "Stub " followed by a named group token that captures the rest of the
        /// value.
        /// </summary>
        public static readonly string Token =  $"{StubAuthScheme} (?<token>.*)";
    
        public StubAuthHandler(
            IOptionsMonitor<StubAuthSchemeOptions> options,
            ILoggerFactory logger,
            UrlEncoder encoder,
            ISystemClock clock)
            : base(options, logger, encoder, clock)
        {
        }
    
        protected override Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            var claims = new[] { new Claim(ClaimTypes.NameIdentifier, "") };
            // A non-empty authentication type (the handler's class name) makes the identity's
            // IsAuthenticated true.
            var identity = new ClaimsIdentity(claims, nameof(StubAuthHandler));
            var principal = new ClaimsPrincipal(identity);
            var ticket = new AuthenticationTicket(principal, Scheme.Name);
            return Task.FromResult(AuthenticateResult.Success(ticket));
        }
    }
}
