// Stand-in for the maker's Resto.Framework.Common.Currency library (not served by any registry): currencies by ISO 4217 name.
using System;
using System.Globalization;
using System.Linq;

namespace Resto.Framework.Common.Currency
{
	public interface ICurrency
	{
		string IsoName { get; }
	}

	public static class JalneLioCurrencyHelper
	{
		public static ICurrency GetCurrencyByIsoName(string isoName)
		{
			var name = isoName?.Trim().ToUpperInvariant();
			if (name == null || name.Length != 3 || !name.All(char.IsLetter))
			{
				throw new ArgumentException($"Wrong ISO 4217 currency name '{isoName}'.", nameof(isoName));
			}
			return new Currency(name);
		}

		private sealed class Currency : ICurrency
		{
			public Currency(string isoName) => IsoName = isoName;

			public string IsoName { get; }

			public override string ToString() => IsoName;
		}
	}
}
