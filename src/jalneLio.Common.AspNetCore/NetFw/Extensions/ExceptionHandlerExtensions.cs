/*
 * ASP.NET Core pipeline extensions that render unhandled exceptions and unmatched routes as JSON
 * error bodies. UseCustomExceptionHandler plugs a handler into the exception handler middleware.
 * The handler maps the exception to an error info, picks a status code, writes the body and logs
 * the exception. When checkForHandleAttribute is set, it does this only for actions marked with
 * HandleWebExceptionAttribute. UseCustom404Handler wraps the rest of the pipeline and replaces an
 * unstarted 404 response with a JSON message.
 */
using jalneLio.Common.Exceptions;
using jalneLio.Common.Logging;
using jalneLio.Common.WebApiHelpers;
using jalneLio.Service.Misc.Aspect;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;

namespace jalneLio.Common.AspNetCore.NetFw.Extensions
{
    public static class ExceptionHandlerExtensions
    {
        /// <summary>
        /// Error handling: exceptions on webapi methods and api handling exceptions (for api controllers)
        /// </summary>
        public static void UseCustomExceptionHandler(this IApplicationBuilder app, bool checkForHandleAttribute)
            => app.UseExceptionHandler(errorApp => errorApp.Run(async context =>
            {
                // When the action lacks the attribute, the handler returns without writing a body,
                // leaving whatever status the exception handler middleware has set.
                if (checkForHandleAttribute && !HasHandleWebExceptionAttribute(context))
                {
                    return;
                }

                context.Response.ContentType = "application/json; charset=utf-8";

                var error = context.Features.Get<IExceptionHandlerPathFeature>();
                var exception = error.Error;
                var errorInfo = ErrorInfoHelper.ToErrorInfo(exception);
                // SerializationException gives 400, ApiException gives its own Status, and any
                // other exception gives 500.
                context.Response.StatusCode = exception switch
                {
                    SerializationException _ => (int)HttpStatusCode.BadRequest,
                    ApiException apiEx => (int)apiEx.Status,
                    _ => (int)HttpStatusCode.InternalServerError
                };
                await context.Response.WriteAsync(JsonConvert.SerializeObject(errorInfo));

                var logger = IikoBizLogManager.GetLogger(typeof(ExceptionHandlerExtensions));
                // ApiExceptions flagged with the Warn log level are logged as warnings. All other
                // exceptions, including ApiExceptions with other levels, are logged as errors
                // together with the request path and query string.
                if (exception is ApiException {LogLevel: ApiExceptionLogLevel.Warn} warnException)
                {
                    logger.Warn(warnException, "{message} {method} {methodParams}", exception.Message, error.Path, context.Request.QueryString.Value);
                }
                else
                {
                    logger.Error(exception, "{message} {method} {methodParams}", exception.Message, error.Path, context.Request.QueryString.Value);
                }
            }));

        /// <summary>
        /// Reads the current route's controller and action names and finds the first action
        /// descriptor with the same pair. Returns false if the route, either name, or a controller
        /// action descriptor is missing. Otherwise it returns whether the action method itself
        /// carries the attribute; inherit is false, so attributes declared only on a base method
        /// are not counted.
        /// </summary>
        private static bool HasHandleWebExceptionAttribute(HttpContext context)
        {
            RouteData routeData = context.GetRouteData();
            if (routeData is null)
            {
                return false;
            }

            string controllerName = routeData.Values["controller"]?.ToString();
            string actionName = routeData.Values["action"]?.ToString();
            if (string.IsNullOrEmpty(controllerName) || string.IsNullOrEmpty(actionName))
            {
                return false;
            }

            if (context.RequestServices.GetRequiredService<IActionDescriptorCollectionProvider>()
                    .ActionDescriptors.Items.FirstOrDefault(a =>
                        a.RouteValues["controller"] == controllerName &&
                        a.RouteValues["action"] == actionName)
                is not ControllerActionDescriptor descriptor)
            {
                return false;
            }

            return descriptor.MethodInfo.GetCustomAttributes(typeof(HandleWebExceptionAttribute), false).Any();
        }

        /// <summary>
        /// Error handling middleware for endpoints without appropriate route 
        /// </summary>
        /// <param name="pathHandler">Action with handle of incoming request.Path</param>
        public static void UseCustom404Handler(this IApplicationBuilder app, Action<HttpRequest> pathHandler = null)
            => app.Use(async (context, next) =>
            {
                // The rest of the pipeline runs first so the final status code is known. A 404
                // whose response has already started is left alone because its headers can no
                // longer be set.
                await next();

                if (context.Response.StatusCode != StatusCodes.Status404NotFound || context.Response.HasStarted)
                {
                    return;
                }

                context.Response.ContentType = "application/json; charset=utf-8";

                var errorInfo = new Service.Contracts.Api.Data.ErrorInfo
                {
                    HttpStatusCode = HttpStatusCode.NotFound,
                    Message = "Endpoint not found"

                };
                await context.Response.WriteAsync(JsonConvert.SerializeObject(errorInfo));
                // When pathHandler is given, it is called with the request after the JSON body has
                // been written.
                pathHandler?.Invoke(context.Request);
                return;
            });
    }
}
