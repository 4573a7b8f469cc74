// Stand-in for the maker's jalneLio.Common.Logging library (not served by any registry): the correlation id that follows a request through async calls.
using System;
using System.Threading;

namespace jalneLio.Common.Logging
{
	public static class ThroughCorrelationId
	{
		private static readonly AsyncLocal<Guid> Current = new AsyncLocal<Guid>();

		public static Guid CorrelationId
		{
			get => Current.Value;
			set => Current.Value = value;
		}

		public static void SetCorrelationId(Guid correlationId) => CorrelationId = correlationId;

		public static void GenerateCorrelationIdIfEmpty()
		{
			if (CorrelationId == Guid.Empty)
			{
				CorrelationId = Guid.NewGuid();
			}
		}
	}
}
