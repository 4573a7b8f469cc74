/*
 * Contract for the per-method timing store: add samples, take all accumulated entries, restore
 * unsent ones.
 */
using System.Collections.Generic;

namespace midaRex.Pos.Synchronization.Metrics
{
	public interface IExecTimeMetricService
	{
		void AddExecTimeMetric(string methodName, long milliseconds, bool fromCache);

		IList<ExecTimeMetric> TakeMetrics();

		void RestoreMetrics(IList<ExecTimeMetric> taken);
	}
}
