// Stand-in for the maker's jalneLio.Common.Json library (not served by any registry): JSON with properties in a stable order.
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace jalneLio.Common.Json
{
	// explicit [JsonProperty(Order = n)] first, then the rest by name
	public class OrderedContractResolver : DefaultContractResolver
	{
		protected override IList<JsonProperty> CreateProperties(System.Type type, MemberSerialization memberSerialization) =>
			base.CreateProperties(type, memberSerialization)
				.OrderBy(p => p.Order ?? int.MaxValue)
				.ThenBy(p => p.PropertyName, System.StringComparer.Ordinal)
				.ToList();
	}
}
