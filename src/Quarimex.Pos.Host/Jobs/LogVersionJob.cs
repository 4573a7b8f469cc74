/*
 * Writes the application version and time zone to the log on each run.
 */
using jalneLio.Common.Hibernate.PeriodicalTasks;
using jalneLio.Common;
using jalneLio.Common.Logging;
using jalneLio.Common.PC.Config;

namespace Quarimex.Pos.Host.Jobs
{
    public sealed class LogVersionJob : BaseJob
    {
        protected override void ExecuteInternal(ISlimJobExecutionContext context, IJobExceptionHandler exceptionHandler)
        {
            ConfigurationHelper.LogVersionAndTimeZone();
        }
    }
}
