// Team record from the team-records route: distance object, team, its skaters, time, laps and track.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using FenraTor.API.Support.Converters;

namespace FenraTor.API.Model;

/// <summary>
/// Members and Laps start as empty lists when an instance is built in code or when the JSON leaves
/// those properties out.
/// </summary>
public class ApiTeamRecord
{
	public int Id { get; set; }
	public string Type { get; set; }
	public string Level { get; set; }
	public string Gender { get; set; }
	public ApiDistance Distance { get; set; }
	public string TeamName { get; set; }
	public string TeamCountry { get; set; }
	public string Country { get; set; }
	/// <summary>
	/// The time travels as race-time text and is converted to seconds as a decimal.
	/// </summary>
	[JsonConverter(typeof(JsonRaceTimeConverter))]
	public decimal Time { get; set; }
	/// <summary>
	/// The date is not nullable and is read from day-only text.
	/// </summary>
	[JsonConverter(typeof(JsonDateConverter))]
	public DateTime Date { get; set; }
	public ApiTrack Track { get; set; }
	public List<ApiSkater> Members { get; set; } = new List<ApiSkater>();
	public List<ApiTeamLap> Laps { get; set; } = new List<ApiTeamLap>();
}

/// <summary>
/// Only the identifier of the distance object is kept; the serializer skips any other members it
/// has no property for.
/// </summary>
public class ApiDistance
{
	public string Identifier { get; set; }
}
