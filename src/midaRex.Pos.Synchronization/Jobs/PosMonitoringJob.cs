/*
 * A periodic job that asks PosMonitoringService to send its events; the service is given through a
 * settable property with a private getter and has to be set before the job runs.
 */
using jalneLio.Common;
using jalneLio.Common.Hibernate.PeriodicalTasks;
using midaRex.Pos.Synchronization.Services;

namespace midaRex.Pos.Synchronization.Jobs
{
	public sealed class PosMonitoringJob : BaseJob
	{
		public PosMonitoringService PosMonitoringService { private get; set; }

		protected override void ExecuteInternal(ISlimJobExecutionContext context, IJobExceptionHandler exceptionHandler)
		{
			PosMonitoringService.SendEvents();
		}
	}
}
