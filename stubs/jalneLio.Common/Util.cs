// Stand-in for the maker's jalneLio.Common library (not served by any registry): message formatting and execution-time logging.
using System;
using System.Diagnostics;
using jalneLio.Common.Logging;

namespace jalneLio.Common
{
	public static class Util
	{
		public static string GetMessage(string format, params object[] args) =>
			format == null || args == null || args.Length == 0 ? format : string.Format(format, args);

		public static IDisposable LogExecutionTime(ILog log, string operationName, Action<long> onFinished = null) =>
			new ExecutionTimer(log, operationName, onFinished);

		private sealed class ExecutionTimer : IDisposable
		{
			private readonly ILog log;
			private readonly string operationName;
			private readonly Action<long> onFinished;
			private readonly Stopwatch stopwatch = Stopwatch.StartNew();

			public ExecutionTimer(ILog log, string operationName, Action<long> onFinished)
			{
				this.log = log;
				this.operationName = operationName;
				this.onFinished = onFinished;
			}

			public void Dispose()
			{
				stopwatch.Stop();
				log.Debug($"{operationName} executed in {stopwatch.ElapsedMilliseconds} ms");
				onFinished?.Invoke(stopwatch.ElapsedMilliseconds);
			}
		}
	}
}
