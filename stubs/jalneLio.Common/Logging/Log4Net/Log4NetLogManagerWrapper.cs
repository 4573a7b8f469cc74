// Stand-in for the maker's jalneLio.Common.Logging.Log4Net library (not served by any registry): loggers handed to log4net.
using System;
using log4net;

namespace jalneLio.Common.Logging.Log4Net
{
	public class Log4NetLogManagerWrapper : ILogManager
	{
		public ILog GetLogger(Type type) => new Log4NetLog(LogManager.GetLogger(type));

		public ILog GetLogger(string name) => new Log4NetLog(LogManager.GetLogger(typeof(Log4NetLogManagerWrapper).Assembly, name));

		private sealed class Log4NetLog : ILog
		{
			private readonly log4net.ILog log;

			public Log4NetLog(log4net.ILog log) => this.log = log;

			public void Debug(object message, Exception exception = null) => log.Debug(message, exception);
			public void Info(object message, Exception exception = null) => log.Info(message, exception);
			public void Warn(object message, Exception exception = null) => log.Warn(message, exception);
			public void Error(object message, Exception exception = null) => log.Error(message, exception);
			public void DebugFormat(string format, params object[] args) => log.DebugFormat(format, args);
			public void InfoFormat(string format, params object[] args) => log.InfoFormat(format, args);
			public void WarnFormat(string format, params object[] args) => log.WarnFormat(format, args);
			public void ErrorFormat(string format, params object[] args) => log.ErrorFormat(format, args);
		}
	}
}
