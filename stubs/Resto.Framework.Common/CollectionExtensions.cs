// Stand-in for the maker's Resto.Framework.Common library (not served by any registry): collection and object extensions.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Resto.Framework.Common
{
	public static class CollectionExtensions
	{
		public static void AddRange<T>(this ICollection<T> collection, IEnumerable<T> items)
		{
			foreach (var item in items)
			{
				collection.Add(item);
			}
		}

		public static void Set<T>(this ICollection<T> collection, IEnumerable<T> items)
		{
			var newItems = items?.ToList() ?? new List<T>();
			collection.Clear();
			collection.AddRange(newItems);
		}

		public static void Foreach<T>(this IEnumerable<T> items, Action<T> action)
		{
			foreach (var item in items)
			{
				action(item);
			}
		}

		public static bool SafeAny<T>(this IEnumerable<T> items) => items != null && items.Any();

		// the maker's ToHashSet takes null as empty (preferred over System.Linq's for arrays)
		public static HashSet<T> ToHashSet<T>(this T[] items) => new HashSet<T>(items ?? Array.Empty<T>());

		public static string AsString<T>(this IEnumerable<T> items) => items == null ? string.Empty : string.Join(", ", items);

		public static TValue GetOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key) =>
			dictionary.TryGetValue(key, out var value) ? value : default;

		public static bool In<T>(this T value, params T[] values) => values.Contains(value);

		public static void MayBe<T>(this T value, Action<T> action) where T : class
		{
			if (value != null)
			{
				action(value);
			}
		}
	}
}
