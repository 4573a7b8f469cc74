// Stand-in for the maker's jalneLio.Common.Logging library (not served by any registry): logging helpers.
using System;
using System.Text.RegularExpressions;

namespace jalneLio.Common.Logging
{
	public static class LogExtensions
	{
		private static readonly Regex Placeholder = new Regex(@"\{[^{}]+\}");

		public static void TryError(this ILog log, object message, Exception exception = null)
		{
			try
			{
				log?.Error(message, exception);
			}
			catch
			{
				// logging must never throw out of an error handler
			}
		}

		public static void Warn(this ILog log, Exception exception, string template, params object[] args) =>
			log.Warn(Render(template, args), exception);

		public static void Error(this ILog log, Exception exception, string template, params object[] args) =>
			log.Error(Render(template, args), exception);

		public static void DebugFormat(ILog log, string format, params object[] args) => log.DebugFormat(format, args);

		public static void InfoFormat(ILog log, string format, params object[] args) => log.InfoFormat(format, args);

		public static void WarnFormat(ILog log, string format, params object[] args) => log.WarnFormat(format, args);

		public static void ErrorFormat(ILog log, string format, params object[] args) => log.ErrorFormat(format, args);

		private static string Render(string template, object[] args)
		{
			var i = 0;
			return Placeholder.Replace(template, m => i < args.Length ? Convert.ToString(args[i++]) : m.Value);
		}
	}

	public static class LogExceptionHelper
	{
		public static void LogException(this ILog log, string message, Exception exception)
		{
			if (exception is AggregateException aggregate)
			{
				exception = aggregate.Flatten().InnerExceptions.Count == 1 ? aggregate.Flatten().InnerException : aggregate;
			}
			if (exception is OperationCanceledException)
			{
				log.Warn(message, exception);
			}
			else
			{
				log.Error(message, exception);
			}
		}
	}
}
