using System;
using System.Collections.Generic;
using System.IO;
using jalneLio.Common;
using Loyalty.Brand.Resources;

namespace midaRex.Pos.Common.Config
{
	public static class PosLocalDataHelper
	{
		public static string EnsureAppDataPath() => AppEnvironment.GetAppDataLocation(BrandInfo.PosServerProductName);

		public static string GetLogsPath() => Directory.CreateDirectory(Path.Combine(EnsureAppDataPath(), "Logs")).FullName;

		public static string GetTraceLogPath() => Path.Combine(GetLogsPath(), "trace.log");

		// Прежние версии хранили данные в папке Data рядом с программой: они переносятся в папку данных, если их там ещё нет.
		public static IList<Exception> MigrateLegacyDataSafe()
		{
			var errors = new List<Exception>();
			try
			{
				var target = EnsureAppDataPath();
				var legacy = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data");
				if (!Directory.Exists(legacy))
					return errors;

				foreach (var file in Directory.GetFiles(legacy, "*", SearchOption.AllDirectories))
				{
					try
					{
						var destination = Path.Combine(target, file.Substring(legacy.Length + 1));
						if (File.Exists(destination))
							continue;
						Directory.CreateDirectory(Path.GetDirectoryName(destination));
						File.Copy(file, destination);
					}
					catch (Exception e)
					{
						errors.Add(e);
					}
				}
			}
			catch (Exception e)
			{
				errors.Add(e);
			}
			return errors;
		}
	}
}
