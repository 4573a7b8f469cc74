/*
 * Physically removes deleted coupons in batches of up to 500, each batch in its own transaction.
 * The last processed id is passed into the next call to move forward. The loop stops when a batch
 * removes nothing or after two hours, and the total is logged only if it is nonzero.
 */
using System;
using System.Diagnostics;
using jalneLio.Common.Hibernate.PeriodicalTasks;
using jalneLio.Common;
using jalneLio.Common.Logging;
using static Quarimex.Pos.Domain.Repositories;

namespace Quarimex.Pos.Host.Jobs
{
    public class CleanupDeletedCouponsJob : BaseJob
    {
        private static readonly TimeSpan MaxExecutionTime = TimeSpan.FromHours(2);
        private const int BatchSize = 500;

        protected override void ExecuteInternal(ISlimJobExecutionContext context, IJobExceptionHandler exceptionHandler)
        {
            Log.Debug("Cleaning up deleted coupons started");

            var hardDeletedCount = 0;
            Stopwatch sw = Stopwatch.StartNew();

            Guid? lastProcessedId = null;
            // The time limit is checked only between batches, so a slow final batch can run past
            // two hours.
            while (sw.Elapsed < MaxExecutionTime)
            {
                using (Util.LogExecutionTime(Log, "Cleaning up deleted coupons batch"))
                {
                    var hardDeleted = SessionManager.CallTransacted(session => Coupon.RemoveDeleted(session, BatchSize, lastProcessedId));
                    if (hardDeleted.HardDeletedCount == 0)
                        break;
                    hardDeletedCount += hardDeleted.HardDeletedCount;
                    // Carried into the next call so that batch continues after the rows already
                    // handled.
                    lastProcessedId = hardDeleted.LastProcessedId;
                }
            }

            if (hardDeletedCount > 0)
                Log.Debug($"{hardDeletedCount} coupon(s) has been physically deleted");
        }
    }
}
