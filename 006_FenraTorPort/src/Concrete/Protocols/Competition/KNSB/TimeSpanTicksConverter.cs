/*
 * Stores TimeSpan and nullable TimeSpan values in JSON as their tick count, writing Ticks (or
 * null) and reading a long back through TimeSpan.FromTicks.
 */
using Newtonsoft.Json;
using System;

namespace FenraTor.Port.Concrete.Protocols.Competition.KNSB
{
    internal class TimeSpanTicksConverter : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
        {
            var timeSpan = value as TimeSpan?;
            serializer.Serialize(writer, timeSpan?.Ticks);
        }

        public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
        {
            // A JSON null gives null; e.g. 10000000 ticks reads back as one second.
            return reader.TokenType == JsonToken.Null ? null : (TimeSpan?)TimeSpan.FromTicks(serializer.Deserialize<long>(reader));
        }

        public override bool CanConvert(Type objectType)
        {
            return typeof(TimeSpan).IsAssignableFrom(objectType) || typeof(TimeSpan?).IsAssignableFrom(objectType);
        }
    }
}
