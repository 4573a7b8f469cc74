/*
 * Implements ILogger<T> from Microsoft.Extensions.Logging. Every level reports as enabled,
 * BeginScope returns null, and Log has an empty body, so nothing written through this logger is
 * output.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using jalneLio.Common.Logging;
using Microsoft.Extensions.Logging;

namespace Quarimex.Pos.Host.Web
{
	[SuppressMessage("ReSharper", "UnusedMember.Global")]
	public class LoggerWrapper<T> : ILogger<T>
	{
		private readonly ILog logInstance;

		public LoggerWrapper()
		{
			logInstance = IikoBizLogManager.GetLogger(typeof(T));
		}

		public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception,
			Func<TState, Exception, string> formatter) { }

		public bool IsEnabled(LogLevel logLevel)
		{
			return true;
		}

		public IDisposable BeginScope<TState>(TState state)
		{
			return null;
		}
	}
}
