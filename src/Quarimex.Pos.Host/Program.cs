/*
 * Process entry point: sets up error reporting, system event hooks and the thread pool, then
 * migrates legacy data. Trace output and log4net are configured next, and migration errors are
 * written to the log once a logger exists. App settings are merged and initialized last, before
 * the service runs as a Windows service or as a console program. On process exit, the event
 * handlers attached at startup are removed again.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Autofac;
using Quarimex.Pos.Host.Config.Providers;
using Quarimex.Pos.Host.Web;
using midaRex.Pos.Common.Config;
using jalneLio.Common;
using jalneLio.Common.Logging;
using jalneLio.Common.Logging.Log4Net;
using jalneLio.Common.Web;
using jalneLio.Common.Win;
using Microsoft.Win32;

namespace Quarimex.Pos.Host
{
	public class Program
	{
		private static ILog log;

		public static void Main(string[] args)
		{
			// Subscribed first so that failures later in startup are reported; the handler writes
			// through log, which is assigned only after logging is configured further down.
			AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

			// Attaching can throw where system events are not available; the error goes to stderr
			// because logging is not set up yet, and startup continues.
			try
			{
				SystemEvents.EventsThreadShutdown += SystemEventsOnEventsThreadShutdown;
				SystemEvents.PowerModeChanged += SystemEventsOnPowerModeChanged;
				SystemEvents.TimeChanged += SystemEventsOnTimeChanged;
			}
			catch (Exception e)
			{
				Console.Error.WriteLine("Failed to attach SystemEvents handlers: " + e);
			}

			AppDomain.CurrentDomain.ProcessExit += CurrentDomainOnProcessExit;

			// The thread pool adds threads beyond its minimum only gradually, so a minimum of 200
			// worker and 200 I/O threads lets that many blocking calls start at once.
			ThreadPool.SetMinThreads(200, 200);
			ThreadPool.SetMaxThreads(50_000, 50_000);

			// Migration runs before logging exists, so its errors are collected here and logged
			// after the logger is created.
			var migrationErrors = PosLocalDataHelper.MigrateLegacyDataSafe();

			ConfigureTrace();

			SetLogsPath();

			IikoBizLogManager.SetLogManager(new Log4NetLogManagerWrapper());
			log = IikoBizLogManager.GetLogger(typeof(AspNetQuarimexService));

			if (log != null)
			{
				foreach (var error in migrationErrors)
				{
					log.Error($"Critical error during legacy data migration: {error.Message}", error);
				}
			}

			InitializeAppSettingsProvider();

			// runs the service as windows one if it has been installed
			WindowsServiceHelper.RunAsServiceOrConsole(new AspNetQuarimexService(args));
		}

		internal static void RegisterAssembly(ContainerBuilder builder)
		{
			var assembly = Assembly.GetExecutingAssembly();
			// Autofac registers every module type found in this assembly.
			builder.RegisterAssemblyModules(assembly);
		}

		private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			log.TryError("Unexpected error. ", e.ExceptionObject as Exception);
		}

		private static void ConfigureTrace()
		{
			// With AutoFlush, each trace line reaches the file at once instead of waiting in a
			// buffer.
			Trace.AutoFlush = true;

			Trace.Listeners.Remove("Default");
			Trace.Listeners.Add(new TextWriterTraceListener(PosLocalDataHelper.GetTraceLogPath(), "unhandledLogger"));
		}

		private static void SetLogsPath()
		{
			const string log4NetExe = "LoyaltyPos";
			var log4NetConfigPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
				@"Config\log4net\log4net.config");
			var logPath = PosLocalDataHelper.GetLogsPath();

			IikoBizLogManager.SetLogsPath(log4NetConfigPath, logPath, log4NetExe);
		}

		private static void InitializeAppSettingsProvider()
		{
			var mergedSettings = new System.Collections.Specialized.NameValueCollection();

			foreach (var sectionName in new[]
			{
				AppSettingsProvider.OverridableSectionName,
				AppSettingsProvider.ImmutableAppSettings
			})
			{
				// Both sections must exist and have keys, or startup stops with
				// ConfigurationErrorsException. Overridable settings are added first, and
				// NameValueCollection.Add appends, so a key present in both sections holds both
				// values, comma-separated when read by name.
				if (ConfigurationManager.GetSection(sectionName) is System.Collections.Specialized.NameValueCollection
					section && section.HasKeys())
				{
					mergedSettings.Add(section);
				}
				else
				{
					throw new ConfigurationErrorsException($"Config file error: section '{sectionName}' is missing or empty");
				}
			}

			// Overrides are applied to the merged collection before the provider is initialized
			// with it.
			ConfigUtils.LoadOverrides(mergedSettings, log);
			AppSettingsProvider.Initialize(mergedSettings);
		}

		private static void SystemEventsOnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
		{
			log.Debug($"PowerMode changed to '{e.Mode}'");
		}

		private static void SystemEventsOnEventsThreadShutdown(object sender, EventArgs e)
		{
			log.Debug("EventsThreadShutdown event raised by system");
		}

		private static void SystemEventsOnTimeChanged(object sender, EventArgs e)
		{
			log.Debug("TimeChanged event raised by system");
		}

		private static void CurrentDomainOnProcessExit(object sender, EventArgs e)
		{
			AppDomain.CurrentDomain.UnhandledException -= CurrentDomain_UnhandledException;
			AppDomain.CurrentDomain.ProcessExit -= CurrentDomainOnProcessExit;
			// Detached through SafeDetachEventHandler because SystemEvents may throw here as on
			// attach; one failure is logged and does not stop the other detaches.
			SafeDetachEventHandler(() => SystemEvents.PowerModeChanged -= SystemEventsOnPowerModeChanged);
			SafeDetachEventHandler(() => SystemEvents.EventsThreadShutdown -= SystemEventsOnEventsThreadShutdown);
			SafeDetachEventHandler(() => SystemEvents.TimeChanged -= SystemEventsOnTimeChanged);
		}

		private static void SafeDetachEventHandler(Action detachHandler)
		{
			try
			{
				detachHandler.Invoke();
			}
			catch (Exception e)
			{
				log.Error("Failed to detach event handlers", e);
			}
		}
	}
}
