using Autofac;
using Autofac.Builder;
using Autofac.Extras.CommonServiceLocator;
using CommonServiceLocator;
using jalneLio.Base.Configuration.Quartz;
using System;

namespace Quarimex.Pos.Host.Extensions
{
	public static class DiExtensions
    {
        /// <summary>
        /// Тег для двух скоупов в DI контейнере:
        /// MainCorePosDaemonScope - между channelFactory для 2 wcf клиентов в демоне, аналог PerLifetimeScope
        /// JobContext - по скоупу на каждый запуск джобы, аналог PerLifetimeScope
        /// </summary>
        private const string ScopeTag = "MainScope";
        /// <summary>
        /// The job template gets one instance per scope tagged with ScopeTag. Resolving it from a
        /// scope that has no such tagged ancestor fails.
        /// </summary>
        public static void RegisterJobTemplate(this ContainerBuilder builder, Func<IComponentContext, JobTemplate> template)
        {        
            builder.Register(template).SingleInstanceForMainScope().As<JobTemplate>();
        }

        /// <summary>
        /// Opens the tagged scope that SingleInstanceForMainScope registrations bind to. Those
        /// instances live until this scope is disposed.
        /// </summary>
        public static ILifetimeScope BeginMainScope(this IContainer container)
        {
            return container.BeginLifetimeScope(ScopeTag);
        }

        /// <summary>
        /// Создает single instance
        /// Экзепляр создается 1 на matching scope
        /// Создание экземпляра отложено до первого его обращения (вызов CreateInstance()
        /// </summary>
        /// <typeparam name="T">Тип возвращаемого builder</typeparam>
        /// <param name="builder">RegistrationBuilder для определения контракта</param>
        public static IRegistrationBuilder<T, ConcreteReflectionActivatorData, SingleRegistrationStyle> SingleInstanceForMainScope<T>(
            this IRegistrationBuilder<T, ConcreteReflectionActivatorData, SingleRegistrationStyle> builder)
        {
            return builder.InstancePerMatchingLifetimeScope(ScopeTag);
        }

        /// <summary>
        /// Регистрирует экземпляр как объект с определенным в контейнере жизненным циклом - Per Matching Scope
        /// Можно сематить как Transient, но внутри одного римировщика будет один инстанс!
        /// </summary>
        /// <typeparam name="T">Тип возвращаемого builder</typeparam>
        /// <param name="builder">RegistrationBuilder для определения контракта</param>
        public static IRegistrationBuilder<T, SimpleActivatorData, SingleRegistrationStyle> SingleInstanceForMainScope<T>(
            this IRegistrationBuilder<T, SimpleActivatorData, SingleRegistrationStyle> builder)
        {
            return builder.InstancePerMatchingLifetimeScope(ScopeTag);
        }

        /// <summary>
        /// Позволяет установить ServiceLocator (используется DI контейнер на базе Autofac) для работы Singletons
        /// </summary>
        public static ILifetimeScope SetScopeLocatorProvider(this ILifetimeScope scope)
        {
            // The locator provider is global and captures this scope, so every later
            // ServiceLocator call resolves from it. Calling this again replaces the previous
            // provider. Disposing the scope leaves the locator pointing at a disposed scope.
            var serviceLocator = new AutofacServiceLocator(scope);
            ServiceLocator.SetLocatorProvider(() => serviceLocator);

            return scope;
        }
    }
}
