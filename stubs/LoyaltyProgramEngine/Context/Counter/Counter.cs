// Stand-in for the maker's LoyaltyProgramEngine library (not served by any registry): guest and wallet counters.
using System;

namespace LoyaltyProgramEngine.Context.Counter
{
	public enum CounterMetric
	{
		OrdersNum,
		OrdersPrice,
		RefundNum,
		RefundPrice
	}

	public enum CounterPeriod
	{
		Day,
		Week,
		Month,
		Year,
		Max
	}

	public static class AllowedCounterPeriods
	{
		public static bool IsAllowed(CounterMetric metric, CounterPeriod period)
		{
			return Enum.IsDefined(typeof(CounterMetric), metric) && Enum.IsDefined(typeof(CounterPeriod), period);
		}
	}
}
