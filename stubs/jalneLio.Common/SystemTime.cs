// Stand-in for the maker's jalneLio.Common library (not served by any registry): the clock, corrected by the time synchronizer's offset.
using System;

namespace jalneLio.Common
{
	public static class SystemTime
	{
		// difference between the main server's clock and this machine's; set by the time synchronizer
		public static TimeSpan Offset { get; set; }

		public static DateTime UtcNow => DateTime.UtcNow + Offset;

		public static DateTime Now => DateTime.Now + Offset;

		public static DateTimeOffset NowOffset => DateTimeOffset.Now + Offset;
	}
}
