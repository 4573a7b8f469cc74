// Stand-in for the maker's jalneLio.Common.Logging library (not served by any registry): the logger interface.
using System;

namespace jalneLio.Common.Logging
{
	public interface ILog
	{
		void Debug(object message, Exception exception = null);
		void Info(object message, Exception exception = null);
		void Warn(object message, Exception exception = null);
		void Error(object message, Exception exception = null);
		void DebugFormat(string format, params object[] args);
		void InfoFormat(string format, params object[] args);
		void WarnFormat(string format, params object[] args);
		void ErrorFormat(string format, params object[] args);
	}
}
