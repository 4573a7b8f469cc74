// Stand-in for the maker's jalneLio.Common.Win library (not served by any registry): runs a service as a Windows service or in the console.
using System;
using System.ServiceProcess;
using System.Threading;
using iikoBiz.Common.Win;

namespace jalneLio.Common.Win
{
	public static class WindowsServiceHelper
	{
		private const string MonoPosix = ", Mono.Posix, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756";

		// a Windows service when Windows started it (not interactive); otherwise console mode until Ctrl+C or SIGTERM
		public static void RunAsServiceOrConsole(ServiceWithStartCancellation service)
		{
			if (Environment.OSVersion.Platform == PlatformID.Win32NT && !Environment.UserInteractive)
			{
				ServiceBase.Run(service);
				return;
			}

			var stopRequested = new ManualResetEventSlim();
			WatchStopSignals(stopRequested);
			service.RunInConsole(stopRequested);
			// the service has stopped: end here rather than let the runtime abort the web host's stopping threads (exit code 1 under Mono)
			Environment.Exit(0);
		}

		private static void WatchStopSignals(ManualResetEventSlim stopRequested)
		{
			var signalType = Type.GetType("Mono.Unix.UnixSignal" + MonoPosix);
			if (signalType == null)
			{
				Console.CancelKeyPress += (_, e) =>
				{
					e.Cancel = true;
					stopRequested.Set();
				};
				AppDomain.CurrentDomain.ProcessExit += (_, __) => stopRequested.Set();
				return;
			}

			// under Mono SIGTERM raises no ProcessExit: wait for SIGINT and SIGTERM through Mono.Posix (in Mono's GAC)
			var signumType = Type.GetType("Mono.Unix.Native.Signum" + MonoPosix, true);
			foreach (var name in new[] { "SIGINT", "SIGTERM" })
			{
				var signal = (WaitHandle)Activator.CreateInstance(signalType, Enum.Parse(signumType, name));
				new Thread(() =>
				{
					signal.WaitOne();
					stopRequested.Set();
				}) { IsBackground = true, Name = name + " watcher" }.Start();
			}
		}
	}
}
