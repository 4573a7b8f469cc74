/*
 * Runs the POS host as a Windows service and brings it up in stages. First a subclass hook returns
 * the dependency scope, then shared configuration runs, then a second subclass hook runs, and then
 * AfterWebInit resolves components from that scope. Those components set up POS state, caches,
 * RabbitMQ listeners, server command processing, the Quartz scheduler and time synchronisation.
 * The cancellation source is checked between stages, so a cancelled start skips the remaining
 * stages. The scheduler host field is shared between start and stop and stays null until the last
 * stage returns.
 */
using System;
using System.Globalization;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using iikoBiz.Auth;
using iikoBiz.Common.Win;
using RabbitMqClient;
using midaRex.Pos.Common;
using Quarimex.Pos.Host.Config.Providers;
using midaRex.Pos.Common.Services;
using Quarimex.Pos.Converters;
using Quarimex.Pos.Dal.Hibernate;
using Quarimex.Pos.Domain;
using midaRex.Pos.Synchronization.Services;
using Quarimex.Pos.Upgrades;
using jalneLio.Base.Configuration.Quartz;
using jalneLio.Common;
using jalneLio.Common.Domain.DAL;
using jalneLio.Common.Logging;
using jalneLio.Common.PC.Config;
using jalneLio.Common.Win;
using jalneLio.Common.TimeSyncer;
using jalneLio.Service.Misc;
using Microsoft.AspNetCore.Builder;
using Quartz;
using jalneLio.Common.Exceptions;
using Loyalty.Pos.Contracts;
using SystemTime = jalneLio.Common.SystemTime;

namespace Quarimex.Pos.Host
{
	public abstract class BaseQuarimexService : ServiceWithStartCancellation
	{
		#region fields...

		protected readonly ILog Log;
		/// <summary>
		/// Set only when AfterWebInit returns, so it is still null if start fails or is cancelled
		/// earlier; StopService accepts null for that reason.
		/// </summary>
		private ISchedulerHost schedulerHost;
		/// <summary>
		/// Container scope from CallBeforeInit; every component started in AfterWebInit is resolved
		/// from it.
		/// </summary>
		private ILifetimeScope scope;

		#endregion fields...

		#region ctor...
		
		/// <summary>
		/// Enabling power events is what makes the service framework call HandlePowerEvent.
		/// </summary>
		protected BaseQuarimexService()
		{
			Log = IikoBizLogManager.GetLogger(GetType());
			ServiceName = "QuarimexPosService";

			CanHandlePowerEvent = true;
		}
		
		#endregion ctor...


		#region methods...

		protected abstract Version GetAssemblyVersion();
		
		/// <summary>
		/// Must return the scope that AfterWebInit resolves everything from, so the container has
		/// to be built here.
		/// </summary>
		protected abstract ILifetimeScope CallBeforeInit(CancellationTokenSource cancellationTokenSource);

		protected abstract void CallAfterInit(CancellationTokenSource cancellationTokenSource);

		protected override void StartServices()
		{
			try
			{
				var assemblyVersion = GetAssemblyVersion();
				Log.Debug($"Configuring iikoCard5 POS Service version {assemblyVersion}...");

				// The CancellationToken member is a source: its Token is passed to Init, and the
				// source itself goes to the subclass hooks.
				scope = CallBeforeInit(CancellationToken);

				// A cancelled start returns here quietly; it logs nothing and does not stop
				// anything.
				if (CancellationToken.IsCancellationRequested)
					return;

				Init(CancellationToken.Token);
			
				if (CancellationToken.IsCancellationRequested)
					return;

				CallAfterInit(CancellationToken);
			
				if (CancellationToken.IsCancellationRequested)
				{
					return;
				}

				schedulerHost = AfterWebInit(assemblyVersion, scope);
				Log.Debug("iikoCard5 POS Service host ready.");
			}
			catch (OperationCanceledException ex)
			{
				LogExceptionHelper.LogException(Log, "Cancellation called.", ex);
				Log.Debug("Trying to stop services...");
				// schedulerHost is still null unless the exception came after AfterWebInit
				// returned, so this usually only logs.
				StopService(schedulerHost);
			}
			catch (Exception ex)
			{
				LogExceptionHelper.LogException(Log, "Fatal error. Exception while starting iikoCard5POS service.", ex);
				Log.Debug("Trying to stop services...");
				StopService(schedulerHost);
				// A start failure ends the process with exit code 1, which differs from the -1
				// used for stop failures.
				Environment.Exit(1);
			}
		}


		/// <summary>
		/// Order matters: POS state and caches are set up before listeners, command processing and
		/// the scheduler start, and those may use them. Standalone currency settings default to
		/// "RUB", a minimum denomination of 0 and 2 decimal places.
		/// </summary>
		private ISchedulerHost AfterWebInit(Version assemblyVersion, ILifetimeScope lifetimeScope)
		{
			var posServerState = lifetimeScope.Resolve<PosServerState>();
			var sessionManager = lifetimeScope.Resolve<ISessionManager>();
			var dbVersionRepository = lifetimeScope.Resolve<IDbVersionRepository>();
			var settingsProvider = AppSettingsProvider.Instance;
			var currencyIsoName = settingsProvider.GetStringValue("StandaloneCurrencyIsoName", "RUB");
			// The invariant culture makes "0.05" parse as 0.05 whatever the machine locale is; an
			// unparsable value throws, and StartServices catches it as a fatal error.
			var minimumDenomination = decimal.Parse(settingsProvider.GetStringValue("StandaloneMinimumDenomination", "0"), CultureInfo.InvariantCulture);
			var decimalPartLength = settingsProvider.GetIntValue("StandaloneDecimalPartLength", 2);
			StartupHelper.InitPosState(sessionManager, dbVersionRepository, posServerState, assemblyVersion, currencyIsoName, minimumDenomination, decimalPartLength, Log);

			StartupHelper.PreInitCaches(sessionManager);

			StartRmqListeners(lifetimeScope);

			lifetimeScope.Resolve<PosMonitoringService>().LogOfflineStart(SystemTime.UtcNow);
			
			var posUtils = lifetimeScope.Resolve<IPosUtils>();

			// A restart requested through the configuration service restarts the whole POS service
			// through IPosUtils.
			lifetimeScope.Resolve<QuarimexPosConfigurationService>().PosRestartRequested +=
				(_, _) => posUtils.PosServiceRestart();

			StartRequestCommandProcessing(lifetimeScope);
			
			// A static event subscription: any change to the stored PosSettings entity updates the
			// synchronisation base URI.
			Quarimex.Pos.Domain.Repositories.PosSettings.EntityChanged += PosSettings_EntityChanged;
			
			var schedHost = StartQuartz(lifetimeScope);

			lifetimeScope.Resolve<BaseTimeSynchronizer>().StartTimer(startImmediately: true);

			lifetimeScope.Resolve<TimeResynchronizer>().Start();
			return schedHost;
		}

		private void Init(CancellationToken cancellationToken)
		{
			ConfigurationHelper.SubstituteLogManager();
			// If the token is cancelled, Wait(token) throws OperationCanceledException, which
			// StartServices handles; failures inside Configure arrive as an AggregateException and
			// reach the fatal-error path.
			ConfigurationHelper.Configure(cancellationToken).Wait(cancellationToken);
		}

		/// <summary>
		/// Only logs the listed statuses; any other status is ignored and nothing is suspended or
		/// resumed here.
		/// </summary>
		protected override void HandlePowerEvent(PowerBroadcastStatus powerStatus)
		{
			if (powerStatus == PowerBroadcastStatus.QuerySuspend
				|| powerStatus == PowerBroadcastStatus.QuerySuspendFailed
				|| powerStatus == PowerBroadcastStatus.Suspend
				|| powerStatus == PowerBroadcastStatus.ResumeCritical
				|| powerStatus == PowerBroadcastStatus.ResumeSuspend
				|| powerStatus == PowerBroadcastStatus.ResumeAutomatic
				|| powerStatus == PowerBroadcastStatus.PowerStatusChange)
			{
				Log.Debug($"PowerBroadcastStatus changed to '{powerStatus}'");
			}
		}

		private ISchedulerHost StartQuartz(ILifetimeScope lifetimeScope)
		{
			Log.Debug("Start quartz...");
			// The Start callback builds a PosStateChangeListener and returns it with its job name,
			// so the scheduler can attach the listener to that job.
			var schedulerHost = lifetimeScope.ResolveNamed<ISchedulerHost>("schedulerHost");
			schedulerHost.Start(() =>
			{
				var posServerState = lifetimeScope.Resolve<PosServerState>();
				var posUtils = lifetimeScope.Resolve<IPosUtils>();

				var listener = new PosStateChangeListener(posServerState, posUtils);

				return (listener, listener.ListeningJobName);
			});

			return schedulerHost;
		}

		private void StartRequestCommandProcessing(ILifetimeScope lifetimeScope)
		{
			Log.Debug("Starting request commands from Main.");
			var commandsService = lifetimeScope.Resolve<ServerCommandsService>();
			commandsService.ProcessServerCommands();
			commandsService.SendUpdateResponseIfNeeded();
			Log.Debug("Requesting commands from Main finished.");
		}

		private void StartRmqListeners(ILifetimeScope lifetimeScope)
		{
			Log.Debug("Start RabbitMQ listeners...");
			var hoster = lifetimeScope.Resolve<RabbitMqListenerHoster>();
			hoster.StartAll();
		}

		/// <summary>
		/// Passes the changed main server host and sync port to the shared SyncUriHolder.
		/// </summary>
		private static void PosSettings_EntityChanged(object sender, ChangeEntityEventArgs<Domain.BO.PosSettings> e)
		{
			midaRex.Pos.Synchronization.Helpers.SyncUriHolder.Instance.UpdateBaseUri(e.ChangedEntity.MainServerHost, e.ChangedEntity.BizPortToSync);
		}

		protected override void StopServices()
		{
			StopService(schedulerHost);
		}

		private void StopService(ISchedulerHost host)
		{
			try
			{
				Log.Debug("Stopping quartz.");
				host?.Stop();

				Log.Debug("iikoCard5 POS service has stopped successfully.");
			}
			catch (Exception ex)
			{
				LogExceptionHelper.LogException(Log, "Fatal error. Exception while stopping iikoCard5POS service.", ex);
				// A failure while stopping ends the process with exit code -1.
				Environment.Exit(-1);
			}
		}


		#endregion methods...
	}
}
