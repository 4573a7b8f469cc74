using System.Diagnostics;
using System.Linq;
using System.Reflection;
using jalneLio.Common.Logging;
using midaRex.Pos.Common;

namespace Quarimex.Pos.Host
{
	public class PosUtils : IPosUtils
	{
		private static readonly ILog Log = IikoBizLogManager.GetLogger(typeof(PosUtils));

		// stops this process as SIGTERM does (services stopped, port and database free), then a shell starts
		// the same runtime, executable and arguments again, in the same environment, once this process has ended
		public void PosServiceRestart()
		{
			var self = Process.GetCurrentProcess();
			// Every argument is single-quoted for the shell, and an embedded quote becomes '\'',
			// so it's is passed as 'it'\''s'.
			var commandLine = new[] { self.MainModule.FileName, Assembly.GetEntryAssembly().Location }
				.Concat(System.Environment.GetCommandLineArgs().Skip(1)).Select(arg => "'" + arg.Replace("'", "'\\''") + "'");
			// $0 receives the runtime path and "$@" the rest. kill -0 polls every 0.1 s until this
			// process has exited.
			var restarter = Process.Start("/bin/sh",
				$"-c 'kill -TERM {self.Id}; while kill -0 {self.Id} 2>/dev/null; do sleep 0.1; done; exec \"$0\" \"$@\"' " + string.Join(" ", commandLine));
			Log.Info($"Restarting: process {self.Id} stops, process {restarter.Id} starts the program again.");
		}
	}
}
