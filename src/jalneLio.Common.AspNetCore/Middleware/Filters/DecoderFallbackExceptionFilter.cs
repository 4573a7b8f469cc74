/*
 * Exception filter that turns a DecoderFallbackException, raised when request text cannot be
 * decoded, into a 400 response telling the client to send UTF-8 JSON. Other exceptions are left to
 * later handlers.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using System.Text;

namespace jalneLio.Common.AspNetCore.Middleware.Filters
{
    public class DecoderFallbackExceptionFilter 
        : IExceptionFilter
    {
        public void OnException(ExceptionContext context)
        {
            if (context.Exception is DecoderFallbackException)
            {
                context.Result = new BadRequestObjectResult("Use Content-Type:application/json;charset=utf-8");
            }
        }
    }
}
