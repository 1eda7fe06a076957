/*
 * Runs ResultApiClient against LocalApi and checks the paths, methods, Authorization header and
 * bodies it sends, as well as the models it builds from the JSON replies. The handlers choose
 * their reply from the recorded Call. Together the tests fix how the client pages, which routes
 * carry the bearer token, how race times are written and how a failed status surfaces.
 */
using FenraTor.API.Client;
using FenraTor.API.Filters;
using FenraTor.API.Model;
using Newtonsoft.Json.Linq;
using RestSharp;

namespace FenraTor.Tests.API;

public class ResultApiClientTests
{
	[Fact]
	public async Task TeamRecords_FollowPages_WithBearerToken_AndParseModels()
	{
		// Page 1 returns a "next" link and one full record, and any other page returns next as
		// null. The recorded paths show that the client builds the page 2 URL itself rather than
		// following the literal "x?page=2", and that it stops once next is null.
		using var api = new LocalApi(call => call.PathAndQuery.EndsWith("page=1")
			? (200, "{\"count\":2,\"next\":\"x?page=2\",\"results\":[{\"id\":4,\"type\":\"WR\",\"level\":\"S\",\"gender\":\"F\"," +
				"\"distance\":{\"identifier\":\"TP_6_LAPS\"},\"teamName\":\"Japan\",\"time\":\"2:50.76\",\"date\":\"2020-02-15\"," +
				"\"track\":{\"id\":9,\"name\":\"Utah Olympic Oval\",\"altitude\":1425,\"isOutdoor\":false}," +
				"\"members\":[{\"id\":11,\"firstName\":\"Miho\",\"lastName\":\"Takagi\",\"dateOfBirth\":\"1994-05-22\"}]," +
				"\"laps\":[{\"number\":0.5,\"time\":\"15.10\",\"passageTime\":\"15.10\"}]}]}")
			: (200, "{\"count\":2,\"next\":null,\"results\":[{\"id\":5,\"type\":\"WR\"}]}"));
		var client = new ResultApiClient("tok", api.BaseUrl);

		// The records of both pages come back as one list, with ids 4 then 5.
		var records = await client.TeamRecordListEndPointAsync("WR");

		Assert.Equal(new[] { "/team-records/?actual=1&type=WR&page=1", "/team-records/?actual=1&type=WR&page=2" },
			api.Calls.Select(c => c.PathAndQuery));
		Assert.All(api.Calls, c => Assert.Equal("Bearer tok", c.Authorization));
		Assert.Equal(new[] { 4, 5 }, records.Select(r => r.Id));
		var record = records[0];
		// "2:50.76" is 2 × 60 + 50.76 = 170.76 seconds.
		Assert.Equal(170.76m, record.Time);
		Assert.Equal(new DateTime(2020, 2, 15), record.Date);
		Assert.Equal("TP_6_LAPS", record.Distance.Identifier);
		Assert.Equal((9, 1425, false), (record.Track.Id, record.Track.Altitude, record.Track.IsOutdoor));
		Assert.Equal(("Miho", "Takagi", new DateTime(1994, 5, 22)), (record.Members[0].FirstName, record.Members[0].LastName, record.Members[0].DateOfBirth));
		// Lap numbers may be fractional, here 0.5, and the passage time "15.10" reads as 15.10.
		Assert.Equal((0.5m, 15.10m), (record.Laps[0].Number, record.Laps[0].PassageTime));
	}

	[Fact]
	public void JuniorRecords_GoToPublicRoute_WithoutToken()
	{
		// The reply has no "next" field at all, and here a single page object is returned with its
		// Results.
		using var api = new LocalApi(_ => (200, "{\"count\":1,\"results\":[{\"type\":\"TR\",\"level\":\"J\",\"distance\":{\"identifier\":\"ID_500\"},\"track\":{\"id\":5},\"time\":\"34.50\",\"date\":\"2023-01-02\"}]}"));
		var client = new ResultApiClient("tok", api.BaseUrl);

		var page = client.RecordListEndPoint(new ApiRecordFilter { RecordType = "TR", Level = "J", TrackId = 5, Actual = true, Page = 1 });

		var call = Assert.Single(api.Calls);
		// The query keeps the order type, level, actual, track_id, page, and Actual = true is
		// written as 1.
		Assert.Equal("/records/?type=TR&level=J&actual=1&track_id=5&page=1", call.PathAndQuery);
		// The records route is called without an Authorization header, even though the client
		// holds a token.
		Assert.Null(call.Authorization);
		// On this model Distance and Track are plain values taken from the nested identifier and
		// id.
		Assert.Equal(("ID_500", 5, 34.50m), (page.Results[0].Distance, page.Results[0].Track, page.Results[0].Time));
	}

	[Fact]
	public async Task ResultUpload_SendsCamelCaseBody_WithRaceTimes()
	{
		// The handler echoes the request body, so the reply parses back what the client sent.
		using var api = new LocalApi(call => (200, call.Body));
		// This constructor takes a Uri instead of a string.
		var client = new ResultApiClient("tok", new Uri(api.BaseUrl));
		var result = new ApiIndividualResult { Competition = 3, Competitor = "c-1", Time = 83.456m, Armband = "red",
			Laps = { new ApiIndividualLap { Number = 1, Time = 83.456m, PassageTime = 83.456m } } };

		var echoed = await client.ResultListEndPointAsync("EV1", 3, new List<ApiIndividualResult> { result }, Method.PUT);

		var call = Assert.Single(api.Calls);
		Assert.Equal(("PUT", "/timing/events/EV1/competitions/3/results/"), (call.Method, call.PathAndQuery));
		var sent = JArray.Parse(call.Body)[0];
		// The body uses camelCase names, and the times are race-time text: 83.456 becomes
		// "01:23.456" for both the result and the lap passage time.
		Assert.Equal(("c-1", "01:23.456", "01:23.456"), ((string)sent["competitor"], (string)sent["time"], (string)sent["laps"][0]["passageTime"]));
		// The echoed competitor is read into Identifier, and the time parses back to 83.456.
		Assert.Equal((83.456m, "c-1"), (echoed[0].Time, echoed[0].Identifier));
	}

	[Fact]
	public void FailedCall_ThrowsReadableException()
	{
		using var api = new LocalApi(_ => (404, "{\"detail\":\"Not found.\"}"));
		var client = new ResultApiClient("tok", api.BaseUrl);

		// A sync endpoint throws the readable exception directly.
		var error = Assert.Throws<IsuApiException>(() => client.TrackDetailEndPoint(12));

		Assert.Equal("/tracks/12/", Assert.Single(api.Calls).PathAndQuery);
		Assert.Contains("HTTP 404", error.Message);
		// The server's "detail" text ends the message.
		Assert.EndsWith("detail: Not found.", error.Message);
	}
}
