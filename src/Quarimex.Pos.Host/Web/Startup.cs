/*
 * Sets up the ASP.NET Core host: services, JSON behaviour, MVC filters and authentication are
 * registered in ConfigureServices. Those registrations are then copied into an Autofac container,
 * whose main scope is kept in the static Scope and serves as the request service provider.
 * Configure then builds the middleware pipeline and releases the static InitFinished semaphore
 * once startup has ended, whatever the outcome, so other code waiting on it can go on. Requests
 * get a 503 JSON reply while ConfigurationHelper reports that initialization is still running.
 */
using System;
using System.Buffers;
using System.Threading;
using Autofac;
using Autofac.Builder;
using Autofac.Extensions.DependencyInjection;
using Quarimex.Pos.Host.Web.Auth;
using Quarimex.Pos.Host.Web.Filters;
using midaRex.Pos.Common.DI;
using jalneLio.Common.AspNetCore.Middleware;
using jalneLio.Common.AspNetCore.Middleware.Filters;
using jalneLio.Common.AspNetCore.NetFw.Converter;
using jalneLio.Common.AspNetCore.NetFw.Extensions;
using jalneLio.Common.AspNetCore.NetFw.Middleware;
using jalneLio.Common.Exceptions;
using jalneLio.Common.Json;
using jalneLio.Common.Logging;
using jalneLio.Common.PC.Config;
using jalneLio.Service.Contracts.Api.Data;
using JetBrains.Annotations;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.HttpOverrides;
using Quarimex.Pos.Host.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Quarimex.Pos.Host.Web
{
    public class Startup
    {
        private static readonly ILog Log = IikoBizLogManager.GetLogger(typeof(Startup));

        /// <summary>
        /// Starts at 0 with a maximum of 1, so a waiter blocks until Configure releases it; a
        /// second Release with the count already at 1 would throw SemaphoreFullException.
        /// </summary>
        public static SemaphoreSlim InitFinished = new SemaphoreSlim(0, 1);

        public Startup(IConfiguration configuration)
        {
            Configuration = configuration;
        }

        public IConfiguration Configuration { get; }

        /// <summary>
        /// Set once ConfigureServices has built the Autofac container; it is null before then.
        /// </summary>
        public static ILifetimeScope Scope { get; protected set; }

        [UsedImplicitly]
        public IServiceProvider ConfigureServices(IServiceCollection services)
        {
            services.AddAutofac();

            services.AddCors(options =>
            {
                options.AddDefaultPolicy(corsPolicyBuilder =>
                {
                    // SetIsOriginAllowed(_ => true) admits every origin; AllowAnyOrigin cannot be
                    // combined with AllowCredentials, so the origin is accepted through this
                    // predicate instead.
                    corsPolicyBuilder
                        .AllowAnyMethod()
                        .AllowAnyHeader()
                        .AllowCredentials()
                        .SetIsOriginAllowed(_ => true);
                });
            });

            services.AddWebApi(options =>
                {
                    options.OutputFormatters.Add(new JsonOutputFormatter(new JsonSerializerSettings(), ArrayPool<char>.Shared));
                    // With the string and no-content formatters removed, string results are
                    // written as JSON strings and null results as a JSON null body instead of
                    // plain text or an empty 204.
                    options.OutputFormatters.RemoveType<StringOutputFormatter>();
                    options.OutputFormatters.RemoveType<HttpNoContentOutputFormatter>();
                    // Filters are added in this order; FaultExceptionFilter shapes the body of any
                    // exception an action throws.
                    options.Filters.Add(new DecoderFallbackExceptionFilter());
                    options.Filters.Add(new AccessTokenAuthorizationFilter());
                    options.Filters.Add(new FaultExceptionFilter());
                })
                .AddJsonOptions(options =>
                {
                    JsonSerializerSettings? settings = options.SerializerSettings;
                    settings.ContractResolver = new OrderedContractResolver { NamingStrategy = new CamelCaseNamingStrategy() };
                    // Dates are written in the Microsoft "\/Date(ticks)\/" style; camel-case names
                    // and loop skipping apply to both input and output.
                    settings.DateFormatHandling = DateFormatHandling.MicrosoftDateFormat;
                    settings.ReferenceLoopHandling = ReferenceLoopHandling.Ignore;
                    settings.Converters.Add(new TimeSpanToStringConverter());
                    settings.Converters.Add(new CustomGuidsDictionaryConverter());
                    // The handler only logs the JSON path and the exception; it does not set
                    // Handled, so Json.NET still throws the error.
                    settings.Error += (s, args) => { Log.Error($"Request parse error at {args.ErrorContext.Path}", args.ErrorContext.Error); };
                })
                .AddControllersAsServices()
                .SetCompatibilityVersion(CompatibilityVersion.Version_2_1);

            // Kestrel rejects synchronous body reads and writes by default; enabling them lets
            // synchronous serializers or middleware touch the body.
            services.Configure<KestrelServerOptions>(options => { options.AllowSynchronousIO = true; });
            // Turns off the automatic 400 response for invalid model state, so actions receive the
            // request and decide for themselves.
            services.Configure<ApiBehaviorOptions>(options => { options.SuppressModelStateInvalidFilter = true; });

            // Required to correctly populate registered iikoBiz services to DI container
            services.AddLogging(builder => builder
                .AddFilter("Microsoft", LogLevel.Critical)
                .AddFilter("System", LogLevel.Warning)
                .AddFilter("NToastNotify", LogLevel.Warning)
                .AddConsole()
            );
            // Every request is authenticated by the stub scheme, which is also the default scheme.
            services
                .AddAuthentication(options =>
                {
                    options.DefaultScheme = StubAuthHandler.StubAuthScheme;
                })
                .AddScheme<StubAuthSchemeOptions, StubAuthHandler>(StubAuthHandler.StubAuthScheme, _ => { });

            // Populate must come before Build so the framework registrations reach the container,
            // and RegisterAssembly adds the program's own types to the same builder.
            ContainerBuilder builder = new ContainerBuilder();
            // Make sure aspnetcore ILoggerFactory instance, IServiceProvider instance and aspnetcore IHttpContextAccessor are also available to program container
            builder.Populate(services);
            // Add required dependencies to static IoC
            builder.ConfigureContainer(Program.RegisterAssembly);
            // Assemble way to resolve from IoC to supply Autofac services for aspnetcore 
            Scope = builder.Build().BeginMainScope().SetScopeLocatorProvider();

            return new AutofacServiceProvider(Scope);
        }

        [UsedImplicitly]
        public void Configure(IApplicationBuilder app, IHostingEnvironment env, IApplicationLifetime applicationLifetime)
        {
            try
            {
                // If shutdown has already begun, the pipeline is not built; the finally block
                // still releases InitFinished.
                if (applicationLifetime.ApplicationStopping.IsCancellationRequested)
                {
                    return;
                }

                ConfigureAspNet(app, env);
            }
            catch (Exception e)
            {
                // Any failure while building the pipeline is logged and ends the process with exit
                // code 1, not leaving a half-configured host running.
                Log.LogException("Fatal error. Exception while starting iikoCard5POS service with asp.net core.", e);
                Log.Debug("Trying to stop services...");
                Environment.Exit(1);
            }
            finally
            {
                InitFinished.Release();
            }
        }

        private static void ConfigureAspNet(IApplicationBuilder app, IHostingEnvironment env)
        {
            // The developer page is used only in Development; other environments re-execute the
            // request against "/Error".
            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }
            else
            {
                app.UseExceptionHandler("/Error");
            }

            app.UseMiddleware<FixDoubleSlashesMiddleware>();
            app.Use(
                async (context, next) =>
                {
                    // While the database is initializing, every request past this point is
                    // short-circuited with 503, a Retry-After of 10 seconds and a serialized
                    // ErrorInfo, so MVC and authentication never run.
                    if (ConfigurationHelper.IsInitializing)
                    {
#pragma warning disable 618
                        ErrorInfo errorInfo = new ErrorInfo("POS is starting up. Database is still being initialized.", System.Net.HttpStatusCode.ServiceUnavailable)
#pragma warning restore 618
                        {
                            UiMessage = Properties.Resources.PosIsStartingUp
                        };
                        context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
                        context.Response.Headers["Retry-After"] = "10";
                        context.Response.ContentType = "application/json; charset=utf-8";
                        await context.Response.WriteAsync(JsonConvert.SerializeObject(errorInfo));
                        return;
                    }

                    await next.Invoke();
                });
            // Replaces the client IP and scheme with the X-Forwarded-For and X-Forwarded-Proto
            // values, so later middleware sees the original caller.
            app.UseForwardedHeaders(new ForwardedHeadersOptions { ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto });
            app.UseCustomExceptionHandler(checkForHandleAttribute: false);
            app.UseCustom404Handler(request => Log.Warn($"Endpoint not found : {request.Method} {request.Path}"));

            app.Use(async (context, next) =>
                    {
                        // Buffering lets the request body be rewound and read again by later
                        // middleware or filters after a first read.
                        context.Request.EnableBuffering();
                        await next.Invoke();
                    })
               .UseMiddleware<CorrelationIdMiddleware>()
               .UseMiddleware<UnWrappingMiddleware>();

            // Authentication must be placed before UseMvc so the user principal is set when the
            // MVC filters and actions run.
            app.UseAuthentication();
#pragma warning disable ASP0010, ASP0024
            app.UseMvc();
#pragma warning restore
        }
    }
}
