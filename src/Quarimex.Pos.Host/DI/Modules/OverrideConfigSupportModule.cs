/*
 * Registers an IPropertyPlaceholderSource built from the app data path, the brand's server product
 * name and the overridable section name; with no lifetime set, each resolve creates a new
 * instance.
 */
using Autofac;
using midaRex.Pos.Common.Config;
using jalneLio.Common;

namespace Quarimex.Pos.Host.DI.Modules
{
    // This module provides ability to override default app.*.config settings (on runtime).
    public class OverrideConfigSupportModule : AbstractModule
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.Register(c => new AppSettingsFormattedXmlPropertyPlaceholderSource(PosLocalDataHelper.EnsureAppDataPath(), global::Loyalty.Brand.Resources.BrandInfo.PosServerProductName, Config.Providers.AppSettingsProvider.OverridableSectionName))
                .As<IPropertyPlaceholderSource>();
        }
    }
}
