/*
 * Creates scheduler jobs through the base factory, then injects the dependency each job type
 * needs, matched by casting the created instance. The defragmentation worker and three services
 * are received once in the constructor and shared by every job of the matching type. The cleanup
 * job instead gets its expiration period read from the POS settings each time a job is created.
 * Job types not matched here are returned exactly as the base factory built them.
 */
using Quarimex.Pos.Domain;
using midaRex.Pos.Synchronization.Jobs;
using midaRex.Pos.Synchronization.Services;
using jalneLio.Common;
using jalneLio.Common.DBManagement;
using jalneLio.Common.Domain.DAL;
using jalneLio.Common.Hibernate.PeriodicalTasks;
using Quartz;
using Quartz.Spi;

namespace Quarimex.Pos.Host.Jobs
{
	/// <summary>
	/// Фабрика задач для планировщика
	/// </summary>
	internal class QuarimexPosJobFactory : BaseJobFactory
	{
		private readonly IIndexDefragmentationWorker defragmentationWorker;

		private readonly ServerCommandsService serverCommandsService;
		private readonly UniformSynchronizeService synchronizeService;
		private readonly PosMonitoringService posMonitoringService;

		public QuarimexPosJobFactory(
			IIndexDefragmentationWorker defragmentationWorker,
			ServerCommandsService serverCommandsService,
			UniformSynchronizeService synchronizeService,
			PosMonitoringService posMonitoringService,
			ISuccessStatistics jobStatistics,
			ISessionManager sessionManager,
			ISessionManager readOnlySessionManager)
			: base(jobStatistics, sessionManager, readOnlySessionManager)
		{
			this.defragmentationWorker = defragmentationWorker;
			this.serverCommandsService = serverCommandsService;
			this.synchronizeService = synchronizeService;
			this.posMonitoringService = posMonitoringService;
		}

		/// <summary>
		/// Инициализировать задачу для выполнения.
		/// </summary>
		/// <param name="bundle">Входной триггер, вызвавший выполнение задачи.</param>
		/// <param name="scheduler">Планировщик, управляющий выполнением задачи.</param>
		/// <returns>Выполняемая задача.</returns>
		public override IJob NewJob(TriggerFiredBundle bundle, IScheduler scheduler)
		{
			// The base factory builds the instance; the property assignments below run on it
			// before it is returned to the scheduler for execution.
			var task = base.NewJob(bundle, scheduler);

			var indexDefragmentationJob = task as IndexDefragmentationJob;
			if (indexDefragmentationJob != null)
			{
				indexDefragmentationJob.IndexDefragmentationWorker = defragmentationWorker;	
			}

			var posGetServerCommandsJob = task as PosGetServerCommandsJob;
			if (posGetServerCommandsJob != null)
				posGetServerCommandsJob.ServerCommandsService = serverCommandsService;

			var posSynchronizeJob = task as PosSynchronizeJob;
			if (posSynchronizeJob != null)
				posSynchronizeJob.SynchronizeService = synchronizeService;

			var cleanupSentDataJob = task as CleanupSentDataJob;
			if (cleanupSentDataJob != null)
				cleanupSentDataJob.ExpirationPeriod = PosSettingsManager.SentDataExpirationPeriod;

			var posMonitoringJob = task as PosMonitoringJob;
			if (posMonitoringJob != null)
				posMonitoringJob.PosMonitoringService = posMonitoringService;

			return task;
		}
	}
}
