// Stand-in for the maker's jalneLio.Common.Enums library (not served by any registry): string to enum.
using System;

namespace jalneLio.Common.Enums
{
	public static class EnumExtensions
	{
		public static T ToEnum<T>(this string value) where T : struct =>
			Enum.TryParse(value, true, out T result) && Enum.IsDefined(typeof(T), result)
				? result
				: throw new ArgumentException($"'{value}' is not a value of {typeof(T).Name}.");
	}
}
