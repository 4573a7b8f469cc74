// Stand-in for the maker's jalneLio.Common.Logging library (not served by any registry): the source of loggers.
using System;

namespace jalneLio.Common.Logging
{
	public interface ILogManager
	{
		ILog GetLogger(Type type);
		ILog GetLogger(string name);
	}
}
