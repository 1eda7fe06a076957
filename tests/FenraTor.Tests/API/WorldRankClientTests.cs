/*
 * Tests the client that looks up a world-ranking competition and then reads all of its standings.
 * A local HTTP stub answers each request by its path and query and records the calls. The client
 * pages through a filtered competition listing, skips rows whose isWorldRanking is false, and then
 * pages through the standings of the matching identifier. The tests also cover the case where
 * nothing matches and the rejection of paging envelopes that contradict themselves.
 */
using FenraTor.API.Client;

namespace FenraTor.Tests.API;

public class WorldRankClientTests
{
	/// <summary>
	/// A listing row with isWorldRanking false, which must be skipped even though the listing query
	/// asks for is_world_ranking=true.
	/// </summary>
	private const string Other = "{\"identifier\":\"wc-m\",\"category\":\"M\",\"level\":\"senior\",\"isWorldRanking\":false}";
	/// <summary>
	/// The identifier holds a space and a slash, so the standings path must escape them, giving
	/// wr%202025%2Fm.
	/// </summary>
	private const string Ranking = "{\"identifier\":\"wr 2025/m\",\"category\":\"M\",\"level\":\"senior\",\"isWorldRanking\":true}";

	/// <summary>
	/// In the paging envelope, count is the total across all pages, and next is a non-null marker
	/// while more pages follow, otherwise null.
	/// </summary>
	private static string Page(int count, bool next, params string[] rows) =>
		$"{{\"count\":{count},\"next\":{(next ? "\"more\"" : "null")},\"results\":[{string.Join(",", rows)}]}}";

	[Fact]
	public async Task Standings_ReadEveryPage_OfTheMatchingRanking()
	{
		// The arm order matters: the standings arm only tests EndsWith("page=1"), so it would also
		// catch listing page 1 if the listing arms did not come first.
		using var api = new LocalApi(call => call.PathAndQuery switch
		{
			var p when p.StartsWith("/worldcups/?") && p.EndsWith("page=1") => (200, Page(2, true, Other)),
			var p when p.StartsWith("/worldcups/?") => (200, Page(2, false, Ranking)),
			var p when p.EndsWith("page=1") => (200, Page(3, true, "{\"rank\":1,\"points\":360}", "{\"rank\":2,\"points\":290.5}")),
			_ => (200, Page(3, false, "{\"rank\":3,\"points\":200,\"skater\":{\"id\":8,\"lastName\":\"Stolz\"}}"))
		});
		var client = new WorldRankClient(new ResultApiClient("tok", api.BaseUrl));

		var standings = await client.GetStandingsAsync(2025, "M");

		Assert.Equal(new[]
		{
			"/worldcups/?season=2025&category=M&level=senior&is_world_ranking=true&page=1",
			"/worldcups/?season=2025&category=M&level=senior&is_world_ranking=true&page=2",
			"/worldcups/wr%202025%2Fm/standings/?pageSize=100&page=1",
			"/worldcups/wr%202025%2Fm/standings/?pageSize=100&page=2"
		}, api.Calls.Select(c => c.PathAndQuery));
		Assert.Equal(new[] { 1, 2, 3 }, standings.Select(s => s.Rank));
		Assert.Equal((290.5m, "Stolz"), (standings[1].Points, standings[2].Skater.LastName));
	}

	[Fact]
	public async Task NoMatchingRanking_GivesEmptyList()
	{
		// One page with next null and no matching row, so the client must stop after that request
		// and never ask for standings.
		using var api = new LocalApi(_ => (200, Page(1, false, Other)));

		var standings = await new WorldRankClient(new ResultApiClient("tok", api.BaseUrl)).GetStandingsAsync(2025, "M");

		Assert.Empty(standings);
		Assert.Single(api.Calls);
	}

	/// <summary>
	/// These envelopes break paging: more pages announced with no rows, next still set after count
	/// is reached, and results missing. Each must throw after the first request.
	/// </summary>
	[Theory]
	[InlineData("{\"count\":5,\"next\":\"more\",\"results\":[]}")]
	[InlineData("{\"count\":1,\"next\":\"more\",\"results\":[" + Other + "]}")]
	[InlineData("{\"count\":1,\"next\":null}")]
	public async Task BrokenPaging_IsRejected(string page)
	{
		using var api = new LocalApi(_ => (200, page));

		await Assert.ThrowsAsync<InvalidDataException>(() =>
			new WorldRankClient(new ResultApiClient("tok", api.BaseUrl)).GetStandingsAsync(2025, "M"));
		Assert.Single(api.Calls);
	}
}
