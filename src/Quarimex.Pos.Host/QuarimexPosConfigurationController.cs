/*
 * Exposes configuration operations by forwarding them to QuarimexPosConfigurationService.
 * RestartLocalDbInstance, BackupLocalDbInstance and GrantAccess first check the given login and
 * password against the stored PosSettings, and throw AuthenticationException if the check fails.
 * Their internal static overloads take every dependency as an argument, so they can be called
 * without a controller instance. The instance methods pass in the session manager from
 * GetSessionManager.
 */
using System;
using System.Text;
using Quarimex.Pos.Contracts;
using Quarimex.Pos.Contracts.Data;
using iikoBiz.LocalDb;
using midaRex.Pos.Common;
using midaRex.Pos.Common.Services;
using Quarimex.Pos.Domain;
using Quarimex.Pos.Domain.BO;
using jalneLio.Common;
using jalneLio.Common.Domain.DAL;
using jalneLio.Common.Hibernate;
using jalneLio.Common.Hibernate.DAL;
using jalneLio.Common.Logging;
using NHibernate;
using System.Security.Authentication;

using midaRex.Pos.Common.Config;

namespace Quarimex.Pos.Host
{
	public class QuarimexPosConfigurationController : BaseQuarimexController<QuarimexPosConfigurationService>,
		IQuarimexPosConfigurationService
	{
		private readonly IVendorSpecificFactory vendorSpecificFactory;
		private readonly HibernateSessionManager sessionManager;

		/// <summary>
		/// Virtual so a subclass can supply a different session manager to the guarded operations.
		/// </summary>
		protected virtual HibernateSessionManager GetSessionManager()
		{
			return sessionManager;
		}

		public QuarimexPosConfigurationController(HibernateSessionManager sessionManager, IVendorSpecificFactory vendorSpecificFactory, QuarimexPosConfigurationService service, PosServerState posServerState) : base(service, posServerState)
		{
			this.vendorSpecificFactory = vendorSpecificFactory;
			this.sessionManager = sessionManager;
		}
		
		public void UpdateSettings(QuarimexPosSettings settings)
		{
			Service.UpdateSettings(settings);
		}

		public PingResult Ping()
		{
			return Service.Ping();
		}

		public void ForceGetCommands()
		{
			Service.ForceGetCommands();
		}

		public void ForceSynchronize()
		{
			Service.ForceSynchronize();
		}

		public void RestartLocalDbInstance(string login, string password)
		{
			RestartLocalDbInstance(GetSessionManager(), Service, vendorSpecificFactory, login, password);
		}

		internal static void RestartLocalDbInstance(HibernateSessionManager sessionManager,
			QuarimexPosConfigurationService service, IVendorSpecificFactory specificFactory, string login, string password)
		{
			// The settings are read in their own transaction before the credential check.
			var posSettings = sessionManager.CallTransacted(session => session.TryGetSingleton<PosSettings>());
			var checkResult = service.CheckLoginPassword(posSettings, login, password);
			if (!checkResult.Success)
			{
				throw new AuthenticationException(checkResult.Message);
			}

			// Assumes the connection-string helper is a LocalDbConnectionStringHelper; any other
			// helper makes this cast throw InvalidCastException.
			var instanceName = ((LocalDbConnectionStringHelper) specificFactory.GetConnectionStringHelper()).GetInstanceName();
			LocalDbInstanceHelper.RestartInstance(instanceName);
		}

		public void BackupLocalDbInstance(string login, string password)
		{
			BackupLocalDbInstance(GetSessionManager(), Service, vendorSpecificFactory, login, password);
		}
		
		internal static void BackupLocalDbInstance(HibernateSessionManager sessionManager,
			QuarimexPosConfigurationService service, IVendorSpecificFactory specificFactory, string login, string password)
		{
			Log.Info("Database backup requested " + BaseQuarimexController.TerminalIdForLog);
			var posSettings = sessionManager.CallTransacted(session => session.TryGetSingleton<PosSettings>());
			var checkResult = service.CheckLoginPassword(posSettings, login, password);
			if (!checkResult.Success)
			{
				throw new AuthenticationException(checkResult.Message);
			}

			// Unlike CleanDb, this backup always uses Final mode and deletes nothing.
			specificFactory.GetDbInitializer().BackupDatabase(AppEnvironment.GetAppDataLocation("iikoCard5"), DatabaseBackupMode.Final);
		}

		public GrantAccessResult GrantAccess(string login, string password, string userName)
		{
			return GrantAccess(GetSessionManager(), Service, login, password, userName);
		}
		
		/// <summary>
		/// Runs three SQL steps, each in its own transaction: create a Windows login, grant
		/// connect, then add the user to db_owner. Error messages are collected rather than thrown,
		/// and success is true only if the role step completes.
		/// </summary>
		internal static GrantAccessResult GrantAccess(HibernateSessionManager sessionManager,
			QuarimexPosConfigurationService service, string login, string password, string userName)
		{
			Log.InfoFormat("GrantAccess requested for userName {0}{1}", userName, BaseQuarimexController.TerminalIdForLog);
			var posSettings = sessionManager.CallTransacted(session => session.TryGetSingleton<PosSettings>());
			var checkResult = service.CheckLoginPassword(posSettings, login, password);
			if (!checkResult.Success)
			{
				throw new AuthenticationException(checkResult.Message);
			}

			var result = new StringBuilder();
			var success = false;
			// Two forms of escaping: inside brackets "]" is doubled, so a]b becomes [a]]b]; inside
			// quotes "'" is doubled, so O'Neil becomes N'O''Neil'. A null userName is interpolated
			// as empty.
			var identifierUserName = userName?.Replace("]", "]]");
			var literalUserName = userName?.Replace("'", "''");

			// Each step has its own try, so an error such as an existing login does not stop the
			// later steps.
			try
			{
				sessionManager.RunTransacted(session =>
				{
					session.CreateSQLQuery($@"CREATE LOGIN [{identifierUserName}] FROM WINDOWS").ExecuteUpdate();
				});
			}
			catch (Exception ex)
			{
				Log.Error("Exception occurred when creating login", ex);
				result.AppendLine(ex.Message);
			}

			try
			{
				sessionManager.RunTransacted(session =>
				{
					session.CreateSQLQuery($@"GRANT CONNECT TO [{identifierUserName}]").ExecuteUpdate();
				});
			}
			catch (Exception ex)
			{
				Log.Error("Exception occurred when granting connect", ex);
				result.AppendLine(ex.Message);
			}

			try
			{
				sessionManager.RunTransacted(session =>
				{
					// USE switches the session to the iikoCard5POS database before the role member
					// is added there.
					session.CreateSQLQuery($@"USE iikoCard5POS;
EXEC sp_addrolemember N'db_owner', N'{literalUserName}'").ExecuteUpdate();
					var successMessage = $"GrantAccess successfully completed for userName {userName}";
					success = true;
					// On success the earlier step errors are cleared, and the result holds only
					// the success message.
					result.Clear();
					result.AppendLine(successMessage);
					Log.Info(successMessage);
				});
			}
			catch (Exception ex)
			{
				Log.Error("Exception occurred when giving role to the user", ex);
				result.AppendLine(ex.Message);
			}

			return new GrantAccessResult(success, result.ToString());
		}

	}
}
