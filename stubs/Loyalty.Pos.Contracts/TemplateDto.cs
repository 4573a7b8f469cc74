// Stand-in for the maker's Loyalty.Pos.Contracts library (not served by any registry): reward template DTOs of the loyalty API.
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Loyalty.Pos.Contracts
{
	// A template DTO reads only from a JSON object whose "templateType" names its class;
	// any other body (every POS request) reads as null, so UnWrappingMiddleware passes it on unchanged.
	[JsonConverter(typeof(TemplateDtoConverter))]
	public abstract class TemplateDto
	{
		public string TemplateType { get; set; }
	}

	public class TemplateDtoConverter : JsonConverter
	{
		public override bool CanWrite => false;

		public override bool CanConvert(Type objectType) => typeof(TemplateDto).IsAssignableFrom(objectType);

		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			if (!(JToken.Load(reader) is JObject body) || (body["templateType"] as JValue)?.Value as string != objectType.Name)
				return null;
			var dto = Activator.CreateInstance(objectType);
			serializer.Populate(body.CreateReader(), dto);
			return dto;
		}

		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) => throw new NotSupportedException();
	}
}

namespace Loyalty.Pos.Contracts.ApiModel.Discounts
{
	public class CreateDiscountTemplateRequestDto : TemplateDto
	{
	}

	public class UpdateDiscountTemplateRequestDto : TemplateDto
	{
	}
}

namespace Loyalty.Pos.Contracts.ApiModel.Promotions
{
	public class BirthdayTemplateDetailsDto : TemplateDto
	{
	}
}

namespace Loyalty.Pos.Contracts.ApiModel.Bonuses
{
	public class ActivateAchievementTemplateDetailsDto : TemplateDto
	{
	}
}

namespace Loyalty.Pos.Contracts.ApiModel.GiftPoints
{
	public class GiftPointsTemplateDetailsDto : TemplateDto
	{
	}
}

namespace Loyalty.Pos.Contracts.ApiModel.RewardTemplates
{
	using Loyalty.Pos.Contracts.ApiModel.GiftPoints;

	// A reward template body comes wrapped: {"template": {"templateType": "GiftPointsTemplateDetailsDto", ...}}.
	public class RewardTemplateDTOWrapper
	{
		public RewardTemplateDTOWrapper(GiftPointsTemplateDetailsDto template)
		{
			Template = template;
		}

		public GiftPointsTemplateDetailsDto Template { get; }

		public static (bool found, GiftPointsTemplateDetailsDto dto) Resolve(string json)
		{
			var dto = JToken.Parse(json)["template"]?.ToObject<GiftPointsTemplateDetailsDto>();
			return (dto != null, dto);
		}
	}
}
