// Base of the result shapes (individual, mass start, team) read from and sent to the results routes.
using Newtonsoft.Json;
using FenraTor.API.Support.Converters;

namespace FenraTor.API.Model.Abstract;

public abstract class ApiResult : IApiResult
{
	public int Competition { get; set; }
	public int? Rank { get; set; }
	public int? Status { get; set; }
	[JsonConverter(typeof(JsonRaceTimeConverter))]
	public decimal? Time { get; set; }
	public string FinishPhoto { get; set; }
	public int Cnr { get; set; }
	public abstract string Identifier { get; }
	public abstract IApiLap[] GetLaps();
}
