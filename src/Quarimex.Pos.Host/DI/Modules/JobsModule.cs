/*
 * Registers Quartz scheduling. It sets up a job factory holding the services and session managers
 * the jobs use, success statistics, a named scheduler host, and one job template for each job
 * name. The Job helper reads each template's schedule from settings at registration time, so every
 * job listed here needs its schedule setting.
 */
using Autofac;
using jalneLio.Base.Configuration.Quartz;
using jalneLio.Common.Domain.DAL;
using jalneLio.Common.Hibernate.PeriodicalTasks;
using midaRex.Pos.Synchronization.Jobs;
using midaRex.Pos.Synchronization.Services;
using Quarimex.Pos.Host.Extensions;
using Quarimex.Pos.Host.Jobs;
using Quartz.Spi;

namespace Quarimex.Pos.Host.DI.Modules
{
	// Расписание каждой задачи - cron-выражение из настройки "<имя задачи>.schedule".
	public class JobsModule : AbstractModule
	{
		protected override void Load(ContainerBuilder builder)
		{
			// Both session-manager arguments come from the same named registration,
			// "sessionManager".
			builder.Register(c => new QuarimexPosJobFactory(
					c.Resolve<IIndexDefragmentationWorker>(),
					c.Resolve<ServerCommandsService>(),
					c.Resolve<UniformSynchronizeService>(),
					c.Resolve<PosMonitoringService>(),
					c.Resolve<ISuccessStatistics>(),
					c.ResolveNamed<ISessionManager>("sessionManager"),
					c.ResolveNamed<ISessionManager>("sessionManager")))
				.SingleInstanceForMainScope().As<IJobFactory>();
			builder.RegisterType<SuccessStatistics>().SingleInstanceForMainScope().As<ISuccessStatistics>();
			builder.RegisterType<SchedulerHost>().SingleInstanceForMainScope().Named<ISchedulerHost>("schedulerHost");

			// These names are the keys of the schedule settings, so renaming one also requires
			// renaming its setting.
			Job<CleanupSentDataJob>(builder, "cleanupSentDataJob");
			Job<IndexDefragmentationJob>(builder, "indexDefragmentationJob");
			Job<LogPosSettingsJob>(builder, "logPosSettingsJob");
			Job<CleanupDeletedCouponsJob>(builder, "cleanupDeletedCouponsJob");
			Job<CleanupOldExternalProgramsJob>(builder, "cleanupOldExternalProgramsJob");
			Job<LogCompressorJob>(builder, "logCompressorJob");
			Job<LogVersionJob>(builder, "logVersionJob");
			Job<PosGetServerCommandsJob>(builder, "getServerCommandsJob");
			Job<PosSynchronizeJob>(builder, "synchronizeJob");
			Job<PosMonitoringJob>(builder, "monitoringJob");
		}

		/// <summary>
		/// T has no constraint, so any type compiles here. The template only records typeof(T), and
		/// the job factory is the one that has to create it.
		/// </summary>
		private static void Job<T>(ContainerBuilder builder, string name)
		{
			var schedule = SettingsProvider.GetStringValue(name + ".schedule");
			builder.RegisterJobTemplate(c => new JobTemplate(name, typeof(T), schedule));
		}
	}
}
