/*
 * Caches responses keyed by request id and is switched off when no TTL is given. Entries expire
 * after the TTL. A background sweep removes them after an expired read or after more than 50
 * writes.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using Quarimex.Pos.Contracts.Data;
using jalneLio.Common;

namespace Quarimex.Pos.Host {
	internal class OperativeCache<TResponse> : IOrderDependentCache {
		private const int EntriesPlacedBeforeCleaning = 50;
		private readonly TimeSpan? cacheTtl;
		private readonly ConcurrentDictionary<Guid, TimedResponse> cache = new ConcurrentDictionary<Guid, TimedResponse>();
		private volatile int entriesPlacedSinceLastCleanse;

		public OperativeCache(TimeSpan? cacheTtl) {
			this.cacheTtl = cacheTtl;
		}

		public TResponse this[IPosCachedRequest request] {
			get {
				if (cacheTtl == null) {
					return default;
				}
				// A hit needs the same RequestId and an equal stored request; a miss looks the
				// same as a cached default.
				if (cache.TryGetValue(request.RequestId, out var timedResponse) && Equals(timedResponse.Request, request)) {
					// With a TTL of 5 min, an entry stored at 10:00 and read at 10:06 is expired,
					// since 10:05 < 10:06.
					if (timedResponse.Timestamp.Add(cacheTtl.Value) < SystemTime.Now) {
						Task.Factory.StartNew(CleanupCache);
						return default;
					}
					return timedResponse.Response;
				}
				return default;
			}
			set {
				if (cacheTtl == null) {
					return;
				}
				cache[request.RequestId] = new TimedResponse(DateTime.Now, request, value);
				// The 51st write since the last sweep starts one.
				if (++entriesPlacedSinceLastCleanse > EntriesPlacedBeforeCleaning) {
					Task.Factory.StartNew(CleanupCache);
				}
			}
		}

		public void Remove(IOrderDependentPosCacheRequest request) {
			if (cacheTtl == null) {
				return;
			}
			// Removes whatever entry is keyed by this order id.
			cache.TryRemove(request.OrderId, out var _);
		}

		public void Reset() {
			if (cacheTtl == null) {
				return;
			}
			cache.Clear();
		}

		private void CleanupCache() {
			// Runs only when a TTL is set; an entry stamped exactly Now minus TTL is also removed.
			var outdatedTimestamp = SystemTime.Now.Add(-(TimeSpan) cacheTtl);
			lock (cache) {
				var outdatedKeys = cache.Where(c => c.Value.Timestamp <= outdatedTimestamp).Select(c => c.Key).ToArray();
				foreach (var key in outdatedKeys) {
					cache.TryRemove(key, out var _);
				}
				entriesPlacedSinceLastCleanse = 0;
			}
		}

		private struct TimedResponse {
			public DateTime Timestamp { get; }

			public IPosCachedRequest Request { get; }

			public TResponse Response { get; }

			public TimedResponse(DateTime timestamp, IPosCachedRequest request, TResponse response) {
				Request = request;
				Response = response;
				Timestamp = timestamp;
			}
		}
	}
}
