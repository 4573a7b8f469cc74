/*
 * Newtonsoft converter that writes a Guid-to-nullable-Guid dictionary as an array of {Key, Value}
 * objects and reads that form back, so null values survive the round trip. ReadJson walks the
 * array and hands each token to AddToDictionary, which reads properties until the object ends.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace jalneLio.Common.AspNetCore.NetFw.Converter
{

	/// <summary>
	/// Dictionary json converter for correct handling of null values
	/// </summary>
	public sealed class CustomGuidsDictionaryConverter : JsonConverter<Dictionary<Guid, Guid?>>
	{
		private const string KeyName = "Key";
		private const string ValueName = "Value";
		public override void WriteJson(JsonWriter writer, Dictionary<Guid, Guid?> value, JsonSerializer serializer)
		{
			// For example, {g1: null} is written as [{"Key":"g1","Value":null}].
			writer.WriteStartArray();
			foreach (var dictionaryItem in value.Keys)
			{
				writer.WriteStartObject();

				writer.WritePropertyName(KeyName);
				serializer.Serialize(writer, dictionaryItem);

				writer.WritePropertyName(ValueName);
				serializer.Serialize(writer, value[dictionaryItem]);
				
				writer.WriteEndObject();
			}
			writer.WriteEndArray();
		}

		public override Dictionary<Guid, Guid?> ReadJson(JsonReader reader, Type objectType, Dictionary<Guid, Guid?> existingValue, bool hasExistingValue, JsonSerializer serializer)
		{
			if (reader.TokenType == JsonToken.Null)
			{
				return null;
			}

			var resultDictionary = new Dictionary<Guid, Guid?>();
			// Reading starts after the StartArray token. Tokens that are not objects are skipped
			// by AddToDictionary, and EndArray ends the read.
			while (reader.Read())
			{
				var jsonToken = reader.TokenType;
				if (jsonToken == JsonToken.EndArray)
				{
					return resultDictionary;
				}
				AddToDictionary(reader, resultDictionary, serializer);
			}
			
			return resultDictionary;
		}


		private static void AddToDictionary(JsonReader reader, IDictionary<Guid, Guid?> result, JsonSerializer serializer)
		{
			if (reader.TokenType != JsonToken.StartObject)
			{
				return;
			}

			var isKeyWasRead = false;
			Guid key = default;
			Guid? value = default;
			while (reader.Read())
			{
				if (reader.TokenType == JsonToken.EndObject)
				{
					// An entry is added only if Key appeared. A missing Value stays null, and a
					// repeated key makes Dictionary.Add throw.
					if (isKeyWasRead) result.Add(key, value);
					return;
				}

				string propertyName = reader.Value?.ToString();
				switch (propertyName)
				{
					case KeyName:
						reader.Read();
						key = serializer.Deserialize<Guid>(reader);
						isKeyWasRead = true;
						break;
					case ValueName:
						reader.Read();
						value = serializer.Deserialize<Guid?>(reader);
						break;
					default:
						// Any property name other than Key or Value aborts the whole read.
						throw new InvalidOperationException($"Unknown json property name '{propertyName}', expected '{KeyName}' or '{ValueName}'");
				}
			}
		}
	}
}
