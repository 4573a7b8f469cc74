/*
 * Compresses the logs first, then deletes old logs by the "DeleteLogsOlderThanDays" setting, using
 * 0 when it is absent.
 */
using jalneLio.Common.Hibernate.PeriodicalTasks;
using jalneLio.Common;
using jalneLio.Common.Logging;
using Quarimex.Pos.Host.Config.Providers;

namespace Quarimex.Pos.Host.Jobs
{
    public sealed class LogCompressorJob : BaseJob
    {
        protected override void ExecuteInternal(ISlimJobExecutionContext context, IJobExceptionHandler exceptionHandler)
        {
            LogsCompressor.CompressLogs();
            LogsCompressor.DeleteOldLogs(AppSettingsProvider.Instance.GetIntValue("DeleteLogsOlderThanDays", 0));
        }
    }
}
