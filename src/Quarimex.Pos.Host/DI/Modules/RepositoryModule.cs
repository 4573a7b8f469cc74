/*
 * Registers one PosRepositoryFactory per main scope as IPosRepositoryFactory, built with a folder
 * name read once from configuration while the module loads.
 */
using Autofac;
using Quarimex.Pos.Host.Extensions;

namespace Quarimex.Pos.Host.DI.Modules {
	public class RepositoryModule : AbstractModule {
		protected override void Load(ContainerBuilder builder) {
			var ordersLiteDbFolderName = SettingsProvider.GetStringValue("db.liteDbFolderName");

			builder.Register(c => new Pos.Dal.Hibernate.PosRepositoryFactory(ordersLiteDbFolderName))
				.SingleInstanceForMainScope()
				.As<Pos.Domain.Dal.IPosRepositoryFactory>();
		}
	}
}
