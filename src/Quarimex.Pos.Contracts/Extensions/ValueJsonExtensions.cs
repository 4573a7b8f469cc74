using Newtonsoft.Json;

namespace Quarimex.Pos.Contracts.Extensions
{
	public static class ValueJsonExtensions
	{
		public static string ToValueJson(this object value)
		{
			return JsonConvert.SerializeObject(value);
		}

		// FNV-1a: the hash is stored (OrderHash), so it must not depend on the runtime.
		public static int StableHash(this string text)
		{
			unchecked
			{
				var hash = (int)2166136261;
				foreach (var c in text)
				{
					hash = (hash ^ c) * 16777619;
				}
				return hash;
			}
		}
	}
}
