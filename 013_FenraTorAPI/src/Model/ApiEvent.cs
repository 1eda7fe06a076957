/*
 * Describes an event from the API: its identity, federation and ISU identifiers, track, active
 * flag and tags. Start and End go through JsonDateConverter, so they travel as date-only
 * yyyy-MM-dd strings and lose any time of day.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using FenraTor.API.Support.Converters;

namespace FenraTor.API.Model
{
    public class ApiEvent
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string NationalFederation { get; set; }
        public string IsuId { get; set; }
        public string IsuShortName { get; set; }
        [JsonConverter(typeof(JsonDateConverter))]
        public DateTime Start { get; set; }
        [JsonConverter(typeof(JsonDateConverter))]
        public DateTime End { get; set; }
        public int Track { get; set; }
        public bool IsActive { get; set; }

        public List<string> Tags { get; set; }

        public ApiEvent()
        {
            // Tags starts empty, so a new event never holds a null list.
            Tags = new List<string>();
        }

        public override string ToString()
        {
            return $"{Id}: {Name} [{Start} - {End}]";
        }
    }

}
