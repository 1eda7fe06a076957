/*
 * Holds the serial-port and board-address settings for a two- or four-board d:line display and
 * checks them for consistency. FromJson reads each field leniently, falling back per key to a
 * default, and any wrong-typed field or failed IsValid check returns the values read with Enabled
 * forced off.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FenraTor.Scoreboard.Models;

//  Immutable snapshot of the d:line board settings.
public sealed record DLineSettings(bool Enabled,
	string PortName,
	int BaudRate,
	int WhiteAddress,
	int RedAddress,
	bool QuartetEnabled,
	int YellowAddress,
	int BlueAddress,
	bool RunningTenths)
{
	public static DLineSettings Default { get; } = new(false, "", 19200, 1, 2, false, 3, 4, false);

	[JsonIgnore] //  derived, never serialized
	public int BoardCount => QuartetEnabled ? 4 : 2;

	[JsonIgnore] //  derived, never serialized
	public int[] Addresses => QuartetEnabled
		? [WhiteAddress, RedAddress, YellowAddress, BlueAddress]
		: [WhiteAddress, RedAddress];

	/// <summary>
	/// &amp;&amp; binds tighter than ||, so a blank port passes only while disabled. Addresses must
	/// lie in 1–10 and differ, e.g. White 1 and Red 1 fail because Distinct leaves one of two.
	/// </summary>
	[JsonIgnore] //  derived, never serialized
	public bool IsValid => (!Enabled && string.IsNullOrEmpty(PortName)
			|| IsValidPortName(PortName))
		&& BaudRate is 2400 or 4800 or 9600 or 19200
		&& Addresses.All(a => a is >= 1 and <= 10)
		&& Addresses.Distinct().Count() == BoardCount;

	//  Windows serial-port name grammar: COM<positive decimal number>.
	private static bool IsValidPortName(string port) =>
		port is not null
		&& Regex.IsMatch(port, @"\ACOM[1-9][0-9]*\z",
			RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)
		&& int.TryParse(port.AsSpan(3),
			NumberStyles.None,
			CultureInfo.InvariantCulture,
			out _);

	public static DLineSettings FromJson(JToken token)
	{
		if (token is not JObject data)
		{
			return Default;
		}

		var malformed = false;
		int ReadInt(string key, int fallback)
		{
			if (data[key] is null)
			{
				return fallback;
			}

			// A JSON integer too large for int, such as 3000000000, fails TryParse and counts as
			// malformed.
			if (data[key]!.Type == JTokenType.Integer
				&& int.TryParse(data[key]!.ToString(), NumberStyles.Integer,
					CultureInfo.InvariantCulture, out var v))
			{
				return v;
			}

			malformed = true;
			return fallback;
		}

		bool ReadBool(string key, bool fallback)
		{
			if (data[key] is null)
			{
				return fallback;
			}

			if (data[key]!.Type == JTokenType.Boolean)
			{
				return data[key]!.Value<bool>();
			}

			malformed = true;
			return fallback;
		}

		var readPort = data["PortName"];
		// A missing or non-string PortName becomes empty without setting malformed, so IsValid
		// alone decides.
		var port = readPort is not null && readPort.Type == JTokenType.String
			? data["PortName"]!.Value<string>()!
			: "";
		var model = new DLineSettings(ReadBool("Enabled", false), port,
			ReadInt("BaudRate", Default.BaudRate),
			ReadInt("WhiteAddress", 1), ReadInt("RedAddress", 2),
			ReadBool("QuartetEnabled", false),
			ReadInt("YellowAddress", 3), ReadInt("BlueAddress", 4),
			ReadBool("RunningTenths", false));
		// Bad input keeps every read value and only turns output off.
		return malformed || !model.IsValid
			? model with { Enabled = false }
			: model;
	}
}
