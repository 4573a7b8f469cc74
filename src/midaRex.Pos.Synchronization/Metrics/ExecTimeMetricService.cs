/*
 * Accumulates per-method execution-time statistics in memory, with every access under one lock.
 * AddExecTimeMetric updates the entry keyed by method name. TakeMetrics hands over all entries and
 * starts an empty dictionary. RestoreMetrics merges a taken list back, summing counts and totals
 * and keeping the larger maximum.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace midaRex.Pos.Synchronization.Metrics
{
	public sealed class ExecTimeMetricService : IExecTimeMetricService
	{
		private readonly object syncObject = new object();
		private Dictionary<string, ExecTimeMetric> metrics = new Dictionary<string, ExecTimeMetric>();

		public void AddExecTimeMetric(string methodName, long milliseconds, bool fromCache)
		{
			lock (syncObject)
			{
				if (!metrics.TryGetValue(methodName, out var metric))
					metrics[methodName] = metric = new ExecTimeMetric { Method = methodName };
				metric.Count++;
				if (fromCache)
					metric.FromCacheCount++;
				metric.TotalMs += milliseconds;
				metric.MaxMs = Math.Max(metric.MaxMs, milliseconds);
			}
		}

		public IList<ExecTimeMetric> TakeMetrics()
		{
			lock (syncObject)
			{
				var taken = metrics.Values.ToList();
				// Swapping in a new dictionary instead of clearing it keeps the returned entries
				// from being changed by later adds.
				metrics = new Dictionary<string, ExecTimeMetric>();
				return taken;
			}
		}

		// metrics taken but not sent go back, merged with those added since
		public void RestoreMetrics(IList<ExecTimeMetric> taken)
		{
			lock (syncObject)
			{
				foreach (var old in taken)
				{
					if (!metrics.TryGetValue(old.Method, out var metric))
					{
						// A method with no entry added since the take gets the old object back as
						// it is.
						metrics[old.Method] = old;
						continue;
					}
					metric.Count += old.Count;
					metric.FromCacheCount += old.FromCacheCount;
					metric.TotalMs += old.TotalMs;
					metric.MaxMs = Math.Max(metric.MaxMs, old.MaxMs);
				}
			}
		}
	}
}
