/*
 * Stores which extra information and which reference the timing display shows, and round-trips
 * both through JSON as enum member names. Each field falls back to Default on its own when the
 * token isn't an object, the value isn't a string, or the name isn't a defined member.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FenraTor.Scoreboard.Models;

//  Immutable snapshot of the presentation choices.
public sealed record TimingDisplaySettings(
	TimingExtraInformation ExtraInformation,
	TimingReferenceKind ReferenceKind)
{
	public static TimingDisplaySettings Default { get; } =
		new(TimingExtraInformation.TopFive,
			TimingReferenceKind.Leader);

	public JObject ToJson() => new()
	{
		["ExtraInformation"] = ExtraInformation.ToString(),
		["ReferenceKind"] = ReferenceKind.ToString()
	};

	public static TimingDisplaySettings FromJson(JToken token) =>
		new(Read(token, "ExtraInformation",
				Default.ExtraInformation),
			Read(token, "ReferenceKind", Default.ReferenceKind));

	/// <summary>
	/// TryParse here is case-sensitive and accepts numeric strings like "7", which IsDefined then
	/// rejects unless a member has that value.
	/// </summary>
	private static T Read<T>(JToken token, string name, T fallback)
		where T : struct, Enum =>
		token is JObject data && data[name] is JToken value
			&& value.Type == JTokenType.String
			&& Enum.TryParse(value.Value<string>(), out T parsed)
			&& Enum.IsDefined(parsed)
			? parsed
			: fallback;
}
