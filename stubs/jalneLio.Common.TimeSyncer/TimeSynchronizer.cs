// Stand-in for the maker's jalneLio.Common.TimeSyncer library (not served by any registry): keeps SystemTime in step with the server's clock.
using System;
using System.Diagnostics;
using System.Threading;
using jalneLio.Common.Logging;

namespace jalneLio.Common.TimeSyncer
{
	public abstract class BaseTimeSynchronizer
	{
		private static readonly ILog Log = IikoBizLogManager.GetLogger(typeof(BaseTimeSynchronizer));
		private static readonly TimeSpan Period = TimeSpan.FromHours(1);

		private readonly object syncLock = new object();
		private Timer timer;

		// null when there is no server to ask (standalone mode)
		protected abstract DateTime? GetServerTimeUtc();

		public void StartTimer(bool startImmediately)
		{
			timer = new Timer(_ => Synchronize(), null, startImmediately ? TimeSpan.Zero : Period, Period);
		}

		public void Synchronize()
		{
			lock (syncLock)
			{
				try
				{
					var sentAt = DateTime.UtcNow;
					var serverTime = GetServerTimeUtc();
					if (serverTime == null)
						return;
					var receivedAt = DateTime.UtcNow;
					var localTime = sentAt + TimeSpan.FromTicks((receivedAt - sentAt).Ticks / 2);
					SystemTime.Offset = serverTime.Value - localTime;
					Log.Info($"Time synchronized with the server: offset {SystemTime.Offset}.");
				}
				catch (Exception ex)
				{
					Log.Warn("Time synchronization with the server failed.", ex);
				}
			}
		}
	}

	// Synchronizes again when the machine's clock jumps (changed by hand, resumed from sleep).
	public class TimeResynchronizer
	{
		private static readonly ILog Log = IikoBizLogManager.GetLogger(typeof(TimeResynchronizer));
		private static readonly TimeSpan CheckPeriod = TimeSpan.FromMinutes(1);
		private static readonly TimeSpan AllowedJump = TimeSpan.FromSeconds(5);

		private readonly BaseTimeSynchronizer synchronizer;
		private readonly Stopwatch elapsed = new Stopwatch();
		private DateTime lastUtc;
		private Timer timer;

		public TimeResynchronizer(BaseTimeSynchronizer synchronizer)
		{
			this.synchronizer = synchronizer;
		}

		public void Start()
		{
			lastUtc = DateTime.UtcNow;
			elapsed.Restart();
			timer = new Timer(_ => Check(), null, CheckPeriod, CheckPeriod);
		}

		private void Check()
		{
			var jump = DateTime.UtcNow - lastUtc - elapsed.Elapsed;
			lastUtc = DateTime.UtcNow;
			elapsed.Restart();
			if (jump.Duration() <= AllowedJump)
				return;
			Log.Info($"The machine's clock jumped by {jump}; synchronizing time again.");
			synchronizer.Synchronize();
		}
	}
}
