// Stand-in for the maker's LoyaltyProgramEngine library (not served by any registry): money rounding and distribution.
using System;
using System.Collections.Generic;
using System.Linq;

namespace LoyaltyProgramEngine.Discounts
{
	public static class DiscountCalculator
	{
		public static decimal Round(decimal value, decimal minimumDenomination)
		{
			return minimumDenomination > 0 ? Math.Round(value / minimumDenomination, MidpointRounding.AwayFromZero) * minimumDenomination : value;
		}

		public static decimal Floor(decimal value, decimal minimumDenomination)
		{
			return minimumDenomination > 0 ? decimal.Floor(value / minimumDenomination) * minimumDenomination : value;
		}

		// Делит сумму пропорционально весам; остаток от округления достаётся последней доле.
		public static IList<decimal> Distribute(decimal total, IList<decimal> weights, decimal minimumDenomination)
		{
			var all = weights.Sum();
			var result = new List<decimal>();
			var given = 0m;
			for (var i = 0; i < weights.Count; i++)
			{
				var part = all <= 0 ? 0
					: i == weights.Count - 1 ? total - given
					: Math.Min(Round(total * weights[i] / all, minimumDenomination), total - given);
				result.Add(part);
				given += part;
			}
			return result;
		}
	}
}
