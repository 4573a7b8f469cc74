/*
 * Manages the POS's connection settings for the main server and reports its state. UpdateSettings
 * writes the single PosSettings record in one transaction. Outside standalone mode it raises
 * PosRestartRequested when the stored host or port changed. Ping reports the assembly version and
 * a state built from PosServerState and from whether settings exist. The forced command and
 * synchronization calls go straight to their services, and CheckLoginPassword compares credentials
 * with a given PosSettings.
 */
using System;
using jalneLio.Common.Hibernate;
using jalneLio.Common.Hibernate.DAL;
using jalneLio.Common.Logging;
using midaRex.Pos.Synchronization.Services;
using Quarimex.Pos.Contracts.Data;
using Quarimex.Pos.Domain;
using Quarimex.Pos.Domain.BO;

namespace Quarimex.Pos.Host
{
	public class QuarimexPosConfigurationService
	{
		private static readonly ILog Log = IikoBizLogManager.GetLogger(typeof(QuarimexPosConfigurationService));

		private readonly HibernateSessionManager sessionManager;
		private readonly PosServerState posServerState;
		private readonly UniformSynchronizeService synchronizeService;
		private readonly ServerCommandsService serverCommandsService;

		public QuarimexPosConfigurationService(HibernateSessionManager sessionManager, PosServerState posServerState,
			UniformSynchronizeService synchronizeService, ServerCommandsService serverCommandsService)
		{
			this.sessionManager = sessionManager;
			this.posServerState = posServerState;
			this.synchronizeService = synchronizeService;
			this.serverCommandsService = serverCommandsService;
		}

		/// <summary>
		/// Raised only after the save, outside standalone mode, and only when an existing record's
		/// host or port differed; the subscribers carry out the restart.
		/// </summary>
		public event EventHandler PosRestartRequested;

		public void UpdateSettings(QuarimexPosSettings settings)
		{
			// A null settings object fails here too, because the null-conditional yields a null
			// login.
			if (string.IsNullOrEmpty(settings?.Login) || string.IsNullOrEmpty(settings.Password))
				throw new ArgumentException("Login and password must be not empty.");

			var mainServerChanged = sessionManager.CallTransacted(session =>
			{
				var posSettings = session.TryGetSingleton<PosSettings>();
				// A first save never counts as a change, so configuring a fresh POS requests no
				// restart. Example: stored host a with port 8080, new port 8081, gives changed =
				// true.
				var changed = posSettings != null && (posSettings.MainServerHost != settings.MainServerHost || posSettings.BizPortToSync != settings.BizPortToSync);
				var isNew = posSettings == null;
				posSettings = posSettings ?? new PosSettings { Id = Guid.NewGuid() };
				posSettings.Login = settings.Login;
				posSettings.Password = settings.Password;
				posSettings.MainServerHost = settings.MainServerHost;
				posSettings.BizPortToSync = settings.BizPortToSync;
				if (isNew)
					Repositories.PosSettings.Add(session, posSettings);
				else
					Repositories.PosSettings.Update(session, posSettings);
				return changed;
			});
			// The log line carries the login and the host with port, but not the password.
			Log.Info($"POS settings updated: login {settings.Login}, main server {settings.MainServerHost}:{settings.BizPortToSync}");

			// In standalone mode a host change is ignored here, although the new settings are
			// already saved.
			if (posServerState.IsStandaloneMode)
				return;
			if (mainServerChanged)
			{
				Log.Warn("Main server changed, POS restart requested");
				PosRestartRequested?.Invoke(this, EventArgs.Empty);
			}
		}

		public PingResult Ping()
		{
			var configured = sessionManager.CallTransacted(session => session.TryGetSingleton<PosSettings>() != null);
			return new PingResult
			{
				Version = typeof(QuarimexPosConfigurationService).Assembly.GetName().Version.ToString(),
				State = posServerState.IsStandaloneMode ? "Standalone" : !configured ? "NotConfigured" : posServerState.MaintenanceOnMain ? "MaintenanceOnMain" : "Ok"
			};
		}

		public void ForceGetCommands() => serverCommandsService.ProcessServerCommands();

		/// <summary>
		/// Passing false marks the run as manual, so Synchronize waits for a running
		/// synchronization, rethrows failures, and throws in standalone mode.
		/// </summary>
		public void ForceSynchronize() => synchronizeService.Synchronize(false);

		/// <summary>
		/// Reports failure through the message instead of throwing, and success comes with a null
		/// message. The comparison is exact and case-sensitive.
		/// </summary>
		public (bool Success, string Message) CheckLoginPassword(PosSettings posSettings, string login, string password)
		{
			if (posSettings == null)
				return (false, "POS settings are not set.");
			if (string.IsNullOrEmpty(login) || string.IsNullOrEmpty(password))
				return (false, "Login and password must be not empty.");
			return posSettings.Login == login && posSettings.Password == password ? (true, null) : (false, "Wrong login or password.");
		}
	}
}
