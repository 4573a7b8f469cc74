/*
 * Records the caller's address and user agent in ThreadLocalCollection, then requires a terminal
 * access token for the action. Client details are stored before any early return, so requests that
 * skip the check still carry them. The check is skipped for anonymous actions, in standalone mode
 * and on access-token paths. Otherwise the AccessToken header must yield a terminal token, and its
 * terminal ID and the terminalGroupId header are stored for later code.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using midaRex.Pos.Common;
using jalneLio.Common.Exceptions;
using jalneLio.Common.Logging;
using Quarimex.Pos.Domain;
using iikoBiz.Auth.Security;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Authorization;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;

namespace Quarimex.Pos.Host.Web.Auth
{
    public class AccessTokenAuthorizationFilter : IAsyncAuthorizationFilter
    {
        public Task OnAuthorizationAsync(AuthorizationFilterContext context)
        {
            HttpRequest request = context.HttpContext.Request;

            var ip = request.HttpContext.Connection.RemoteIpAddress;
            var forwardedFor = request.Headers.Keys.Contains("X-Forwarded-For")
                ? request.Headers["X-Forwarded-For"].ToString()
                : "undefined";
            // The X-Forwarded-For value is used only when the connection has no remote IP; with
            // neither, the address is the literal "undefined".
            var clientAddress = ip?.ToString() ?? forwardedFor;
            var clientUserAgent = request.Headers["User-Agent"];
            ThreadLocalCollection.SetIfHasValue(ThreadLocalCollection.ClientAddressPropertyName, clientAddress);
            ThreadLocalCollection.SetIfHasValue(ThreadLocalCollection.ClientUserAgentPropertyName, clientUserAgent);

            if (context.Filters.FirstOrDefault(f => f is IAllowAnonymousFilter) != null)
            {
                return Task.CompletedTask;
            }

            var posServerState = context.HttpContext.RequestServices.GetRequiredService<PosServerState>();
            if (posServerState.IsStandaloneMode)
            {
                return Task.CompletedTask;
            }
            
            // Contains is case-sensitive, so "getAccessToken" does not match "accessToken" and
            // both tests are needed. Any path holding either substring is let through, which keeps
            // the token-issuing actions reachable without a token.
            if (request.Path.Value.Contains("getAccessToken") || request.Path.Value.Contains("accessToken"))
            {
                return Task.CompletedTask;
            }

            var accessTokenService = context.HttpContext.RequestServices.GetRequiredService<IAccessTokenService<IAccessTokenData, IAccessToken>>();
            // A correlation ID is generated only for requests that reach the token check.
            ThroughCorrelationId.GenerateCorrelationIdIfEmpty();

            var headersData = request.Headers["AccessToken"];
            
            // Whatever DecryptAndCheck returns that is not an ITerminalAccessToken, null included,
            // is rejected with 401.
            if (!(accessTokenService.DecryptAndCheck(headersData) is ITerminalAccessToken terminalAccessToken))
            {
                throw new ApiException("Wrong access token", HttpStatusCode.Unauthorized);
            }
            else
            {
                ThreadLocalCollection.SetValue(ThreadLocalCollection.TerminalIdPropertyName, terminalAccessToken.TerminalId);
            }

            var terminalGroupId = request.Headers["terminalGroupId"];
            // nameof gives the key "terminalGroupId", filled straight from the request header.
            ThreadLocalCollection.SetValue(nameof(terminalGroupId), terminalGroupId);
            return Task.CompletedTask;
        }
    }
}
