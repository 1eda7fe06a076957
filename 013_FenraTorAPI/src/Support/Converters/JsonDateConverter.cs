/*
 * Converts DateTime values to and from date-only yyyy-MM-dd strings using the invariant culture.
 */
using System;
using System.Globalization;
using Newtonsoft.Json;

namespace FenraTor.API.Support.Converters
{
    public class JsonDateConverter : JsonConverter
    {
        private readonly string _dateFormatString = "yyyy-MM-dd";

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var date = (DateTime)value;
            // Always the Gregorian calendar, whatever the current culture; the time of day is dropped.
            writer.WriteValue(date.ToString(_dateFormatString, CultureInfo.InvariantCulture));
        }

        public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
        {
            // Blank input and text that is not exactly in yyyy-MM-dd form both read as null. A
            // match gives midnight of that day with an unspecified DateTimeKind.
            var value = (string?)reader.Value;
            if (string.IsNullOrWhiteSpace(value))
                return null;

            if (DateTime.TryParseExact(value, _dateFormatString, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                return date;

            return null;
        }

        public override bool CanConvert(Type objectType)
        {
            // Only non-nullable DateTime is claimed here.
            return objectType == typeof(DateTime);
        }
    }
}
