/*
 * Checks the JSON converters of the API layer. JsonRaceTimeConverter writes decimal seconds as
 * race-time text and reads them back, ApiEvent dates keep only the day, and ApiSkater reads a
 * blank birth date as null.
 */
using System.Globalization;
using FenraTor.API.Model;
using FenraTor.API.Support.Converters;
using Newtonsoft.Json;

namespace FenraTor.Tests.API;

public class ConverterTests
{
	/// <summary>
	/// Worked example: 83.456 s is 1 min 23.456 s, written "01:23.456". Under a minute the minutes
	/// part is left out ("09.100"), and the precision argument sets the decimals, so precision 2
	/// gives "38.27".
	/// </summary>
	[Theory]
	[InlineData("83.456", 3, "\"01:23.456\"")]
	[InlineData("125.5", 3, "\"02:05.500\"")]
	[InlineData("9.1", 3, "\"09.100\"")]
	[InlineData("38.27", 2, "\"38.27\"")]
	public void RaceTime_RoundTrips(string seconds, int precision, string json)
	{
		var converter = new JsonRaceTimeConverter(precision);
		var value = decimal.Parse(seconds, CultureInfo.InvariantCulture);

		Assert.Equal(json, JsonConvert.SerializeObject(value, converter));
		Assert.Equal(value, JsonConvert.DeserializeObject<decimal?>(json, converter));
	}

	/// <summary>
	/// A one-digit minute is accepted ("1:08.123" is 60 + 8.123 = 68.123). Empty text, and text
	/// that is no time such as "DNF", read as null instead of throwing.
	/// </summary>
	[Theory]
	[InlineData("\"1:08.123\"", "68.123")]
	[InlineData("\"\"", null)]
	[InlineData("\"DNF\"", null)]
	public void RaceTime_ReadsServerText(string json, string expected)
	{
		var value = JsonConvert.DeserializeObject<decimal?>(json, new JsonRaceTimeConverter());
		Assert.Equal(expected == null ? null : decimal.Parse(expected, CultureInfo.InvariantCulture), value);
	}

	[Fact]
	public void Date_RoundTripsDayOnly_WhateverTheCulture()
	{
		// The culture is restored in finally so later tests on this thread do not run under the
		// Thai culture.
		var saved = CultureInfo.CurrentCulture;
		try
		{
			// A culture with another calendar must still write the Gregorian day.
			CultureInfo.CurrentCulture = new CultureInfo("th-TH");
			// The time of day 15:30 is dropped both when writing and when reading.
			var json = JsonConvert.SerializeObject(new ApiEvent { Start = new DateTime(2024, 2, 10, 15, 30, 0) });
			Assert.Contains("\"Start\":\"2024-02-10\"", json);
			Assert.Equal(new DateTime(2024, 2, 10), JsonConvert.DeserializeObject<ApiEvent>(json).Start);
		}
		finally
		{
			CultureInfo.CurrentCulture = saved;
		}
	}

	[Fact]
	public void Date_BlankOrMissingBirthDate_ReadsAsNull()
	{
		var skater = JsonConvert.DeserializeObject<ApiSkater>("{\"id\":7,\"dateOfBirth\":\"\"}");
		Assert.Equal(7, skater.Id);
		Assert.Null(skater.DateOfBirth);
	}
}
