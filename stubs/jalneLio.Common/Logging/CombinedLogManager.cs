// Stand-in for the maker's jalneLio.Common.Logging library (not served by any registry): one log manager writing to all registered ones.
using System;
using System.Collections.Generic;
using System.Linq;

namespace jalneLio.Common.Logging
{
	public class CombinedLogManager : ILogManager
	{
		private readonly ILogManager[] managers;

		public CombinedLogManager(IEnumerable<ILogManager> managers)
		{
			this.managers = managers.ToArray();
		}

		public ILog GetLogger(Type type) => Combine(managers.Select(m => m.GetLogger(type)));

		public ILog GetLogger(string name) => Combine(managers.Select(m => m.GetLogger(name)));

		private static ILog Combine(IEnumerable<ILog> logs)
		{
			var all = logs.ToArray();
			return all.Length == 1 ? all[0] : new CombinedLog(all);
		}

		private sealed class CombinedLog : ILog
		{
			private readonly ILog[] logs;

			public CombinedLog(ILog[] logs) => this.logs = logs;

			public void Debug(object message, Exception exception = null) => Array.ForEach(logs, l => l.Debug(message, exception));
			public void Info(object message, Exception exception = null) => Array.ForEach(logs, l => l.Info(message, exception));
			public void Warn(object message, Exception exception = null) => Array.ForEach(logs, l => l.Warn(message, exception));
			public void Error(object message, Exception exception = null) => Array.ForEach(logs, l => l.Error(message, exception));
			public void DebugFormat(string format, params object[] args) => Array.ForEach(logs, l => l.DebugFormat(format, args));
			public void InfoFormat(string format, params object[] args) => Array.ForEach(logs, l => l.InfoFormat(format, args));
			public void WarnFormat(string format, params object[] args) => Array.ForEach(logs, l => l.WarnFormat(format, args));
			public void ErrorFormat(string format, params object[] args) => Array.ForEach(logs, l => l.ErrorFormat(format, args));
		}
	}
}
