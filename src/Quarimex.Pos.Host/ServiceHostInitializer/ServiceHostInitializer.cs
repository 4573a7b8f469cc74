/*
 * Builds a WCF ServiceHost around a TContractImpl instance resolved from the Autofac scope. It
 * then adds Autofac's dependency-injection behavior for TContract from that same scope.
 */
using Autofac;
using Autofac.Integration.Wcf;
using System.ServiceModel;

namespace Quarimex.Pos.Host.ServiceHostInitializer {
    internal class ServiceHostInitializer<TContractImpl, TContract> : IServiceHostInitializer
        where TContractImpl : BaseQuarimexController {
        private readonly ILifetimeScope lifetimeScope;

        public ServiceHostInitializer(ILifetimeScope lifetimeScope) {
            this.lifetimeScope = lifetimeScope;
        }

        public ServiceHost Initialize() {
            var service = CreateServiceHost();
            service.AddDependencyInjectionBehavior<TContract>(lifetimeScope);
            return service;
        }

        private ServiceHost CreateServiceHost() => new ServiceHost(lifetimeScope.Resolve<TContractImpl>());
    }
}
