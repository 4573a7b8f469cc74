/*
 * An Autofac module that reads the app settings at load time. It sets the combo auto-pick flag on
 * PosSettingsManager as a side effect and registers a single PosServerState whose standalone mode
 * comes from the StandaloneMode setting.
 */
using Autofac;
using Quarimex.Pos.Domain;
using Quarimex.Pos.Host.Config.Providers;
using Quarimex.Pos.Host.Extensions;

namespace midaRex.Pos.Common.DI.Modules
{
	public class PosCommonModule : Module
	{
		protected override void Load(ContainerBuilder builder)
		{
			var settings = AppSettingsProvider.Instance;
			PosSettingsManager.ComboAutoPickEnabled = settings.GetBoolValue("ComboAutoPickEnabled");
			builder.Register(c => new PosServerState { IsStandaloneMode = settings.GetBoolValue("StandaloneMode") }).SingleInstanceForMainScope().AsSelf();
		}
	}
}
