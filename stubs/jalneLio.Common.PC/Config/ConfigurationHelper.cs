// Stand-in for the maker's jalneLio.Common.PC library (not served by any registry): start-up configuration of the log manager and the database.
using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using CommonServiceLocator;
using jalneLio.Common.DBManagement;
using jalneLio.Common.Logging;

namespace jalneLio.Common.PC.Config
{
	public static class ConfigurationHelper
	{
		private static readonly ILog Log = IikoBizLogManager.GetLogger(typeof(ConfigurationHelper));
		private static readonly object ConfigureLock = new object();
		private static volatile bool isInitializing = true;

		// True until the database has been created or upgraded, and again while it is being reconfigured.
		public static bool IsInitializing => isInitializing;

		public static void SubstituteLogManager()
		{
			IikoBizLogManager.SetLogManager(ServiceLocator.Current.GetInstance<CombinedLogManager>());
		}

		public static Task Configure(CancellationToken cancellationToken)
		{
			return Task.Run(() =>
			{
				lock (ConfigureLock)
				{
					isInitializing = true;
					try
					{
						Log.Info("Configuring the database...");
						ServiceLocator.Current.GetInstance<IDatabaseManager>().CreateOrUpgrade(cancellationToken);
						Log.Info("The database is ready.");
					}
					finally
					{
						isInitializing = false;
					}
				}
			}, cancellationToken);
		}

		public static void LogVersionAndTimeZone()
		{
			var timeZone = TimeZoneInfo.Local;
			Log.Info($"Version {Assembly.GetEntryAssembly()?.GetName().Version}, time zone {timeZone.Id} (UTC offset {timeZone.GetUtcOffset(DateTime.Now):c}).");
		}
	}
}
