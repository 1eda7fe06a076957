/*
 * A record as returned by the API: type, optional level, distance, skater, country, time, date,
 * track and optional laps. Several fields arrive in nested or formatted forms and are flattened on
 * read. Distance and Track accept either a scalar or an object, Time parses a race-time string and
 * Date parses a yyyy-MM-dd string. Neither private converter writes, so serialising a record uses
 * default output for Distance and Track.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using FenraTor.API.Support.Converters;

namespace FenraTor.API.Model
{
    public class ApiRecord
    {
        public string Type { get; set; }
        
        /// <summary>
        /// A null Level is left out of serialised output.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string? Level { get; set; }  
        [JsonConverter(typeof(RecordDistanceConverter))]
        public string Distance { get; set; }
        public ApiSkater? Skater { get; set; }
        public string Country { get; set; } = "";
        [JsonConverter(typeof(JsonRaceTimeConverter))]
        public decimal Time { get; set; }
        [JsonConverter(typeof(JsonDateConverter))]
        public DateTime Date { get; set; }
        [JsonConverter(typeof(RecordTrackConverter))]
        public int? Track { get; set; }

        /// <summary>
        /// With Ignore, a JSON null leaves the empty default list in place instead of replacing it
        /// with null, and a null list is left out when writing.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<ApiIndividualLap> Laps { get; set; } = new List<ApiIndividualLap>();

        public string FenraTorDistanceId
        {
            get
            {
                // Same rewrite as in ApiCompetition but without the TR_7_LAPS entry, which
                // therefore passes through unchanged.
                return Distance switch
                {
                    "TS_3_LAPS" => "TS_3LAPS",
                    "TP_8_LAPS" => "TP_8LAPS",
                    "TP_6_LAPS" => "TP_6LAPS",
                    "MS_16_LAPS" => "MS_16LAPS",
                    "MS_10_LAPS" => "MS_10LAPS",
                    _ => Distance
                };
            }
        }


        private class RecordDistanceConverter : JsonConverter<string>
        {
            public override bool CanWrite => false;

            public override string ReadJson(JsonReader reader, Type objectType, string existingValue, bool hasExistingValue, JsonSerializer serializer)
            {
                // A plain string token is read as it is. An object is loaded whole and its
                // identifier property is taken, which gives null when that property is absent.
                if (reader.TokenType != JsonToken.StartObject)
                    return serializer.Deserialize<string>(reader);
                var obj = JObject.Load(reader);
                return obj.Value<string>("identifier");
            }

            public override void WriteJson(JsonWriter writer, string value, JsonSerializer serializer)
            {
                // Never reached while CanWrite is false, because Json.NET then writes the value
                // itself.
                throw new NotSupportedException();
            }
        }

        private class RecordTrackConverter : JsonConverter<int?>
        {
            public override bool CanWrite => false;

            public override int? ReadJson(JsonReader reader, Type objectType, int? existingValue, bool hasExistingValue, JsonSerializer serializer)
            {
                // Same pattern as the distance converter: a bare number or null is read directly,
                // or an object's id property is used.
                if (reader.TokenType != JsonToken.StartObject)
                    return serializer.Deserialize<int?>(reader);
                var obj = JObject.Load(reader);
                return obj.Value<int?>("id");
            }

            public override void WriteJson(JsonWriter writer, int? value, JsonSerializer serializer)
            {
                throw new NotSupportedException();
            }
        }
    }
}
