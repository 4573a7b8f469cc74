/*
 * Builds the Autofac container from every module in this assembly, plus optional caller
 * registrations. A build callback then gives ConfigHelper the resolved placeholder source and
 * copies required settings into PosSettingsManager's static properties. Those properties are set
 * only after the container is built.
 */
using System.Reflection;
using Autofac;
using jalneLio.Common;
using Quarimex.Pos.Domain;
using System;

namespace Quarimex.Pos.Host.DI
{
    /// <summary>
    /// Модуль с регистрацией зависимостей IoC-контейнера.
    /// </summary>
	public static class DiHelper
	{
		/// <summary>
		/// Создает IoC-контейнер.
		/// </summary>
		public static IContainer BuildContainer(Action<ContainerBuilder> additional = null)
		{
			var builder = new ContainerBuilder();
			var executingAssembly = Assembly.GetExecutingAssembly();

			// Picks up every Autofac module declared in this assembly, such as RepositoryModule.
			builder.RegisterAssemblyModules(executingAssembly);

            if (additional != null)
            {
                // Runs after the modules, so for a single resolve its registrations take
                // precedence over module ones by Autofac's last-wins rule.
                additional(builder);
            }

            // The callback runs inside Build, so IPropertyPlaceholderSource must be registered by
            // a module or by additional, or the build fails.
            builder.RegisterBuildCallback(RegisterBuildCallback);

			return builder.Build();
		}

        internal static void RegisterBuildCallback(ILifetimeScope scope)
        {
            // The placeholder source is set first, so the settings reads that follow go through
            // ConfigHelper with its source already in place.
            SetConfigPlaceholderSource(scope);
            PreparePosSettingsManager();
        }

        private static void PreparePosSettingsManager()
        {
            // Every key here is required: a missing or unparsable value throws from Parse and
            // aborts the build. TimeSpan keys take the usual form, e.g. "00:05:00" for five
            // minutes.
            PosSettingsManager.GuestsBatchSize = Config.Providers.AppSettingsProvider.Instance.GetIntValue("GuestsBatchSize");
            PosSettingsManager.OfflineThreshold = Config.Providers.AppSettingsProvider.Instance.GetTimeSpanValue("OfflineThreshold");
            PosSettingsManager.SynchronizeTimeout = Config.Providers.AppSettingsProvider.Instance.GetIntValue("SynchronizeTimeout");
            PosSettingsManager.SynchronizeTtl = Config.Providers.AppSettingsProvider.Instance.GetIntValue("SynchronizeTtl");
            PosSettingsManager.SentDataExpirationPeriod = Config.Providers.AppSettingsProvider.Instance.GetTimeSpanValue("SentDataExpirationPeriod");
            PosSettingsManager.TimeSynchronizeTimeout = Config.Providers.AppSettingsProvider.Instance.GetIntValue("TimeSynchronizeTimeout");
            PosSettingsManager.SingleGuestSynchronizeTtl = Config.Providers.AppSettingsProvider.Instance.GetIntValue("SingleGuestSynchronizeTtl");
            PosSettingsManager.OfflinePeriod = Config.Providers.AppSettingsProvider.Instance.GetTimeSpanValue("OfflinePeriod");
        }

        private static void SetConfigPlaceholderSource(IComponentContext context)
        {
            var propertyPlaceholderSource = context.Resolve<IPropertyPlaceholderSource>();
            ConfigHelper.Instance.SetPlaceholderSource(propertyPlaceholderSource);
        }
	}
}
