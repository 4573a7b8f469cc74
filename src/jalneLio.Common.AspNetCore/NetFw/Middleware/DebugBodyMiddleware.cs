/*
 * Middleware that reads the whole request body into a string that is then discarded. It then
 * rewinds the body to its start and passes the request on.
 */
using Microsoft.AspNetCore.Http;
using System.IO;
using System.Threading.Tasks;

namespace jalneLio.Common.AspNetCore.NetFw.Middleware
{
    /// <summary>
    /// For debug purpose.
    /// </summary>
    public class DebugBodyMiddleware
    {
        private readonly RequestDelegate next;

        public DebugBodyMiddleware(RequestDelegate next)
            => this.next = next;

        public async Task Invoke(HttpContext context)
        {
            _ = await new StreamReader(context.Request.Body).ReadToEndAsync();
            // The rewind lets later handlers read the body from the beginning. It relies on the
            // body stream supporting Seek.
            context.Request.Body.Seek(0, SeekOrigin.Begin);
            await next.Invoke(context);
        }
    }
}
