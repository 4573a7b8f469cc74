/*
 * Deletes external programs dated up to 14 days before the job was created, in one transaction,
 * and resets the caching repositories only when at least one row was removed.
 */
using System;
using jalneLio.Common.Hibernate.PeriodicalTasks;
using jalneLio.Common;
using jalneLio.Common.Logging;
using static Quarimex.Pos.Domain.Repositories;

namespace Quarimex.Pos.Host.Jobs
{
    public class CleanupOldExternalProgramsJob : BaseJob
    {
        /// <summary>
        /// Fixed when the instance is constructed, not when it runs; if an instance is executed
        /// again, the cutoff does not move.
        /// </summary>
        private readonly DateTime deleteBefore = SystemTime.Now.AddDays(-14);

        protected override void ExecuteInternal(ISlimJobExecutionContext context, IJobExceptionHandler exceptionHandler)
        {
            var deletedCount = SessionManager.CallTransacted(session =>
            {
                Log.Debug("Cleaning up out-dated (to " + deleteBefore.ToShortDateString() + " and earlier) external programs has been started");
                return Domain.Repositories.Program.DeleteExternalProgramsBeforeDate(session, deleteBefore);
            });
            if (deletedCount > 0)
            {
                Log.Debug(deletedCount + " program(s) has been deleted");
                ResetCachingRepositories();
            }
        }
    }
}
