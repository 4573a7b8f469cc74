/*
 * Middleware that fixes one correlation id per request, stores it in the logging context and
 * echoes it back in a correlationId response header. The id is resolved before the rest of the
 * pipeline runs, so downstream code and log entries see the same value.
 */
using Microsoft.AspNetCore.Http;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace jalneLio.Common.AspNetCore.Middleware
{
    public class CorrelationIdMiddleware
    {
        private readonly RequestDelegate next;

        public CorrelationIdMiddleware(RequestDelegate next)
            => this.next = next;

        public async Task Invoke(HttpContext context)
        {
            var capturedCorrelationId = InitCorrelationId(context);
            // The header is added in OnStarting because headers can no longer be changed once the
            // response has begun. The Guid is captured by value now, so it is the value resolved
            // at the start of the request.
            context.Response.OnStarting(() =>
            {
                context.Response.Headers.Add("correlationId", capturedCorrelationId.ToString());
                return Task.CompletedTask;
            });
            await next.Invoke(context);
        }

        /// <summary>
        /// Looks first in the query string, then in the correlationId header, then in the
        /// TrnCorrelationId header; a blank query value falls through to the headers. A value that
        /// does not parse as a Guid is ignored, and GenerateCorrelationIdIfEmpty then runs before
        /// the context's id is returned.
        /// </summary>
        private static Guid InitCorrelationId(HttpContext context)
        {
            string correlationIdStr = null;
            if (context.Request.Query.Keys.Contains("correlationId"))
            {
                correlationIdStr = context.Request.Query["correlationId"];
            }
            if (string.IsNullOrWhiteSpace(correlationIdStr))
            {
                if (context.Request.Headers.TryGetValue("correlationId", out var containedCorrelationId))
                {
                    correlationIdStr = containedCorrelationId.First();
                }
                else if (context.Request.Headers.TryGetValue("TrnCorrelationId", out var containedTrnCorrelationId))
                {
                    correlationIdStr = containedTrnCorrelationId.First();
                }
            }
            if (Guid.TryParse(correlationIdStr, out var correlationId))
            {
                Logging.ThroughCorrelationId.CorrelationId = correlationId;
            }
            Logging.ThroughCorrelationId.GenerateCorrelationIdIfEmpty();
            return Logging.ThroughCorrelationId.CorrelationId;
        }

    }
}
