/*
 * Polls the main server for commands and reports the running version to it. ProcessServerCommands
 * fetches the command list, runs each command by its type and posts one answer per command. The
 * answer carries success false and the exception message when the command threw.
 * SendUpdateResponseIfNeeded posts the assembly version once per version, keeping the last
 * reported version in a file. Both return at once in standalone mode, and main server failures are
 * logged as warnings instead of thrown.
 */
using System;
using System.IO;
using jalneLio.Common;
using jalneLio.Common.Domain.DAL;
using jalneLio.Common.Hibernate;
using jalneLio.Common.Hibernate.DAL;
using jalneLio.Common.Logging;
using midaRex.Pos.Common;
using midaRex.Pos.Common.Config;
using midaRex.Pos.Synchronization.Helpers;
using Newtonsoft.Json.Linq;
using Quarimex.Pos.Domain;
using Quarimex.Pos.Domain.BO;

namespace midaRex.Pos.Synchronization.Services
{
	public class ServerCommandsService
	{
		private static readonly ILog Log = IikoBizLogManager.GetLogger(typeof(ServerCommandsService));
		/// <summary>
		/// Static, so runs are serialised across every instance of this service in the process.
		/// </summary>
		private static readonly object CommandsLock = new object();

		private readonly ISessionManager sessionManager;
		private readonly PosServerState posServerState;
		private readonly UniformSynchronizeService synchronizeService;
		private readonly IDatabaseCleaner databaseCleaner;
		private readonly IVendorSpecificFactory vendorSpecificFactory;

		public ServerCommandsService(ISessionManager sessionManager, PosServerState posServerState, UniformSynchronizeService synchronizeService,
			IDatabaseCleaner databaseCleaner, IVendorSpecificFactory vendorSpecificFactory)
		{
			this.sessionManager = sessionManager;
			this.posServerState = posServerState;
			this.synchronizeService = synchronizeService;
			this.databaseCleaner = databaseCleaner;
			this.vendorSpecificFactory = vendorSpecificFactory;
		}

		public void ProcessServerCommands()
		{
			if (posServerState.IsStandaloneMode)
				return;
			lock (CommandsLock)
			{
				try
				{
					var settings = GetSettings();
					// A null reply counts as an empty list, so no answers are posted.
					foreach (var command in MainServerClient.Get(settings, "api/pos/commands") ?? new JArray())
					{
						var type = (string)command["type"];
						Log.Info($"Main server command {command["id"]}: {type}");
						string error = null;
						try
						{
							Execute(type);
						}
						catch (Exception ex)
						{
							Log.Error($"Main server command {type} failed", ex);
							error = ex.Message;
						}
						// An answer is posted after each command whatever its outcome. A
						// MainServerException here ends the remaining commands of this run.
						MainServerClient.Post(settings, "api/pos/commands/answer",
							new { CommandId = (string)command["id"], Type = type, Success = error == null, Message = error });
					}
				}
				catch (MainServerException ex)
				{
					Log.Warn("Commands of the main server were not processed: " + ex.Message);
				}
			}
		}

		private void Execute(string type)
		{
			switch (type)
			{
				case "Synchronize":
					synchronizeService.Synchronize(false);
					break;
				case "Restart":
					// Only sets a flag on the shared server state; the restart itself is left to
					// whatever reads NeedRestart.
					posServerState.NeedRestart = true;
					break;
				case "CleanDatabase":
					databaseCleaner.CleanDb(vendorSpecificFactory.GetDbInitializer());
					break;
				default:
					// The loop catches this and reports it as a failed answer with this message.
					throw new NotSupportedException($"Unknown command '{type}'");
			}
		}

		public void SendUpdateResponseIfNeeded()
		{
			if (posServerState.IsStandaloneMode)
				return;
			var version = typeof(ServerCommandsService).Assembly.GetName().Version.ToString();
			var folder = PosLocalDataHelper.EnsureAppDataPath();
			var versionFile = Path.Combine(folder, "reportedVersion.txt");
			if (File.Exists(versionFile) && File.ReadAllText(versionFile).Trim() == version)
				return;
			try
			{
				MainServerClient.Post(GetSettings(), "api/pos/updateResponse", new { Version = version, Environment.MachineName });
				// The file is written only after a successful post, so a failed report is tried
				// again on the next call.
				File.WriteAllText(versionFile, version);
				Log.Info($"Version {version} reported to the main server");
			}
			catch (MainServerException ex)
			{
				Log.Warn("Version was not reported to the main server: " + ex.Message);
			}
		}

		private PosSettings GetSettings()
		{
			return sessionManager.CallTransacted(session => session.TryGetSingleton<PosSettings>());
		}
	}
}
