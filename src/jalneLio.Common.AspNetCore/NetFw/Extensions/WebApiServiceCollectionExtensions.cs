/*
 * Registers a minimal MVC core stack for Web API use: authorization, formatter mappings, JSON
 * formatters and CORS. The second overload builds the same stack and then registers the given
 * MvcOptions setup.
 */
using System;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

namespace jalneLio.Common.AspNetCore.NetFw.Extensions
{
    public static class WebApiServiceCollectionExtensions
    {
        public static IMvcCoreBuilder AddWebApi(this IServiceCollection services)
        {
            if (services == null)
            {
                throw new ArgumentNullException(nameof(services));
            }

            return services
                .AddMvcCore()
                .AddAuthorization()
                .AddFormatterMappings()
                .AddJsonFormatters()
                .AddCors();
        }

        public static IMvcCoreBuilder AddWebApi(this IServiceCollection services, Action<MvcOptions> setupAction)
        {
            // Both arguments are checked for null before anything is registered.
            if (services == null)
            {
                throw new ArgumentNullException(nameof(services));
            }

            if (setupAction == null)
            {
                throw new ArgumentNullException(nameof(setupAction));
            }

            var builder = AddWebApi(services);
            builder.Services.Configure(setupAction);
            return builder;
        }
    }
}
