// Stand-in for the maker's jalneLio.Common.Web library (not served by any registry): applies the app-data overrides to the settings at start.
using System;
using System.Collections.Specialized;
using System.IO;
using jalneLio.Common.Logging;
using Loyalty.Brand.Resources;

namespace jalneLio.Common.Web
{
	public static class ConfigUtils
	{
		public const string OverridableSectionName = "overridableAppSettings";

		// the same file that AppSettingsFormattedXmlPropertyPlaceholderSource reads
		public static void LoadOverrides(NameValueCollection settings, ILog log)
		{
			var path = Path.Combine(AppEnvironment.GetAppDataLocation("iikoCard5"), BrandInfo.PosServerProductName + ".config");
			if (!File.Exists(path))
			{
				return;
			}
			try
			{
				foreach (var pair in AppSettingsFormattedXmlPropertyPlaceholderSource.Read(path, OverridableSectionName))
				{
					settings[pair.Key] = pair.Value;
					log?.Info($"Setting '{pair.Key}' overridden by {path}");
				}
			}
			catch (Exception e)
			{
				log?.Error($"Can't read setting overrides from {path}", e);
			}
		}
	}
}
