// Base of the lap shapes: lap time and passage time on the wire as race-time text.
using Newtonsoft.Json;
using FenraTor.API.Support.Converters;

namespace FenraTor.API.Model.Abstract;

public abstract class ApiLap : IApiLap
{
	[JsonConverter(typeof(JsonRaceTimeConverter))]
	public decimal Time { get; set; }
	[JsonConverter(typeof(JsonRaceTimeConverter))]
	public decimal PassageTime { get; set; }
}
