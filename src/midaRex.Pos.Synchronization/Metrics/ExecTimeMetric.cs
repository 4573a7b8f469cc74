/*
 * Execution-time statistics for one method: call count, calls served from cache, and total and
 * maximum milliseconds.
 */
namespace midaRex.Pos.Synchronization.Metrics
{
	public sealed class ExecTimeMetric
	{
		public string Method { get; set; }
		public int Count { get; set; }
		public int FromCacheCount { get; set; }
		public long TotalMs { get; set; }
		public long MaxMs { get; set; }
	}
}
