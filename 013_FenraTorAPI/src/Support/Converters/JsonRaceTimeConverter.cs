/*
 * Converts race times held as decimal seconds to and from strings in either m:ss.fff or ss.fff
 * form. The precision, three by default, sets how many decimal places are written, while reading
 * accepts any number of decimals.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace FenraTor.API.Support.Converters
{
    public class JsonRaceTimeConverter : JsonConverter
    {
        private readonly int _precision;
        /// <summary>
        /// Precision 3 gives the format "00.000" and precision 2 gives "00.00": at least two
        /// integer digits and a fixed number of decimals.
        /// </summary>
        private string PrecisionString => "00.".PadRight(3 + _precision, '0');
        private readonly Regex _regex = new Regex(@"(\d+):(\d+\.\d+)|(\d+\.\d+)");

        public JsonRaceTimeConverter()
        {
            _precision = 3;
        }

        public JsonRaceTimeConverter(int precision)
        {
            _precision = precision;
        }

        public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
        {
            const int timeDivider = 60;
            if (value is not decimal raceTime)
            {
                writer.WriteNull();
                return;
            }

            // 83.456 seconds gives one whole minute, leaves 23.456 and is written "01:23.456". 9.5
            // seconds has no whole minute and is written "09.500".
            var minutes = Math.Floor(raceTime / timeDivider);
            if (minutes > 0)
            {
                raceTime %= timeDivider;
                writer.WriteValue(minutes.ToString("00") + ":" + raceTime.ToString(PrecisionString, CultureInfo.InvariantCulture));
                return;
            }
            
            writer.WriteValue(raceTime.ToString(PrecisionString, CultureInfo.InvariantCulture) ?? "");
        }

        public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
        {
            var value = (string?)reader.Value;
            if (string.IsNullOrWhiteSpace(value))
                return null;
            
            // The pattern is unanchored, so the first m:ss.fff run wins, and failing that the
            // first plain decimal. Text with no decimal point, such as "45", reads as null.
            var match = _regex.Match(value);
            if (!match.Success)
                return null;
            
            if (match.Groups[1].Success)
            {
                var m = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
                var s = decimal.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
                // For example, "1:23.456" gives 1 * 60 + 23.456 = 83.456.
                return m * 60 + s;
            }
            return decimal.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture);
        }

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(decimal) || objectType == typeof(decimal?);
        }
    }
}
