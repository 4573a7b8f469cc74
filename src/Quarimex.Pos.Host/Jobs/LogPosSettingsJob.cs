/*
 * On each run, reads the POS settings singleton inside a database transaction and logs it, writing
 * "NULL" when no settings record exists.
 */
using Quarimex.Pos.Domain.BO;
using jalneLio.Common;
using jalneLio.Common.Hibernate;
using jalneLio.Common.Hibernate.PeriodicalTasks;
using jalneLio.Common.Logging;
using jalneLio.Jobs;

namespace Quarimex.Pos.Host.Jobs
{
	internal sealed class LogPosSettingsJob : BaseJob
	{
		private static readonly ILog log = IikoBizLogManager.GetLogger(typeof(LogPosSettingsJob));

		protected override void ExecuteInternal(ISlimJobExecutionContext context, IJobExceptionHandler exceptionHandler)
		{
			SessionManager.RunTransacted(session =>
			{
				PosSettings singleton = session.TryGetSingleton<PosSettings>();
				log.InfoFormat("Current PosSettings: {0}", singleton != null ? singleton.ToString() : "NULL");
			});
		}
	}
}
