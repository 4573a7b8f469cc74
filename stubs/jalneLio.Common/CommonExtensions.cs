// Stand-in for the maker's jalneLio.Common library (not served by any registry): string, dictionary and JSON extensions.
using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;

namespace jalneLio.Common
{
	public static class CommonExtensions
	{
		public static bool IsNullOrEmpty(this string value) => string.IsNullOrEmpty(value);

		public static bool IsNullOrWhiteSpace(this string value) => string.IsNullOrWhiteSpace(value);

		// hides a secret completely, its length too; shows only whether it was empty
		public static string StrongMask(this string value) => string.IsNullOrEmpty(value) ? value : "******";

		public static string FromBase64(this string value) => Encoding.UTF8.GetString(Convert.FromBase64String(value));

		public static TValue GetValueOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue defaultValue = default) =>
			dictionary.TryGetValue(key, out var value) ? value : defaultValue;

		public static string ToJson(this object value) => JsonConvert.SerializeObject(value);

		public static string ToJsonOrNull(this object value) => value == null ? null : value.ToJson();
	}
}
