// Stand-in for the maker's jalneLio.Common.Logging library (not served by any registry): the static log manager, over log4net.
using System;
using System.IO;
using jalneLio.Common.Logging.Log4Net;
using log4net;
using log4net.Config;

namespace jalneLio.Common.Logging
{
	public static class IikoBizLogManager
	{
		private static ILogManager manager = new Log4NetLogManagerWrapper();

		public static void SetLogManager(ILogManager logManager) => manager = logManager ?? throw new ArgumentNullException(nameof(logManager));

		public static string LogsFolder { get; private set; }

		public static ILog GetLogger(Type type) => manager.GetLogger(type);

		public static ILog GetLogger(string name) => manager.GetLogger(name);

		// log4net.config names the folder and file as %property{LogsPath} and %property{ExeName}; %property{correlationId} is the request's id.
		public static void SetLogsPath(string log4netConfigPath, string logsFolder, string exeName)
		{
			LogsFolder = Directory.CreateDirectory(logsFolder).FullName;
			GlobalContext.Properties["LogsPath"] = LogsFolder;
			GlobalContext.Properties["ExeName"] = exeName;
			GlobalContext.Properties["correlationId"] = new CurrentCorrelationId();
			var configFile = new FileInfo(log4netConfigPath.Replace('\\', Path.DirectorySeparatorChar));
			var repository = LogManager.GetRepository(typeof(IikoBizLogManager).Assembly);
			if (configFile.Exists)
			{
				XmlConfigurator.ConfigureAndWatch(repository, configFile);
			}
			else
			{
				BasicConfigurator.Configure(repository);
			}
		}

		private sealed class CurrentCorrelationId
		{
			public override string ToString() => ThroughCorrelationId.CorrelationId == Guid.Empty ? "" : ThroughCorrelationId.CorrelationId.ToString();
		}
	}
}
