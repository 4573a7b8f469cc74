/*
 * Converts a TimeSpan to and from a JSON string in the XML duration format; for example, 90
 * minutes becomes "PT1H30M".
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Xml;

namespace jalneLio.Common.AspNetCore.NetFw.Converter
{
    public class TimeSpanToStringConverter : JsonConverter<TimeSpan>
    {
        public override void WriteJson(JsonWriter writer, TimeSpan value, JsonSerializer serializer)
            => JToken.FromObject(XmlConvert.ToString(value)).WriteTo(writer);

        /// <summary>
        /// A null, empty or blank string token reads as TimeSpan.Zero.
        /// </summary>
        public override TimeSpan ReadJson(JsonReader reader, Type objectType, TimeSpan existingValue, bool hasExistingValue,
            JsonSerializer serializer)
            => (string)reader.Value is { } strValue && !string.IsNullOrWhiteSpace(strValue) ? XmlConvert.ToTimeSpan(strValue) : TimeSpan.Zero;
    }
}
