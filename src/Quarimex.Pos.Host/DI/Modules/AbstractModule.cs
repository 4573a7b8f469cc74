/*
 * Gives every module a shared reference to the application settings singleton.
 */
using Autofac;
using Quarimex.Pos.Host.Config.Providers;

namespace Quarimex.Pos.Host.DI.Modules {
	public abstract class AbstractModule : Module {
		protected static AbstractAppSettingsProvider SettingsProvider = AppSettingsProvider.Instance;
	}
}
