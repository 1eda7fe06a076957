/*
 * Finds the senior World Ranking for one season and category and returns all of its standings
 * rows. GetStandingsAsync makes two paged reads through the injected IResultApiClient: first the
 * matching worldcups list, then the standings of the first qualifying entry. ReadPagesAsync builds
 * a fresh request for each page and keeps reading until a response has no next link.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using RestSharp;
using FenraTor.API.Model;
using FenraTor.API.Model.Abstract;

namespace FenraTor.API.Client;

/// <summary>
/// Reads the currently published ISU senior World Ranking standings.
/// </summary>
public sealed class WorldRankClient
{
	private readonly IResultApiClient client;

	public WorldRankClient(IResultApiClient client)
	{
		this.client = client;
	}

	public async Task<IReadOnlyList<ApiWorldRankStanding>> GetStandingsAsync(
		int season, string category)
	{
		var rankings = await ReadPagesAsync<ApiWorldRank>("worldcups/",
			request =>
			{
				request.AddQueryParameter("season",
					season.ToString(CultureInfo.InvariantCulture));
				request.AddQueryParameter("category", category);
				request.AddQueryParameter("level", "senior");
				request.AddQueryParameter("is_world_ranking", "true");
			}).ConfigureAwait(false);

		// Rechecks the query conditions on each returned item and also requires an identifier, so
		// a non-matching row is skipped.
		var ranking = rankings.FirstOrDefault(item =>
			item.IsWorldRanking &&
			item.Level == "senior" &&
			item.Category == category &&
			!string.IsNullOrEmpty(item.Identifier));

		// No match yields an empty list, not an exception.
		if (ranking == null) {
			return new List<ApiWorldRankStanding>();
		}

		// Escaping the identifier keeps characters such as a slash inside a single path segment.
		return await ReadPagesAsync<ApiWorldRankStanding>(
			"worldcups/" + Uri.EscapeDataString(ranking.Identifier) + "/standings/",
			request => request.AddQueryParameter("pageSize", "100")).ConfigureAwait(false);
	}

	private async Task<List<T>> ReadPagesAsync<T>(string resource,
		Action<RestRequest> configure) where T : new()
	{
		var rows = new List<T>();
		var page = 1;
		while (true) {
			var request = new RestRequest(resource);
			// configure must run on every page because each iteration builds a new request.
			configure(request);
			request.AddQueryParameter("page",
				page.ToString(CultureInfo.InvariantCulture));
			var response =
				await client.ExecuteAsync<ApiGenericPaginatedList<T>>(request).ConfigureAwait(false);
			if (response?.Results == null) {
				throw new System.IO.InvalidDataException(
					"The World Rank response contained no result list.");
			}
			rows.AddRange(response.Results);
			if (string.IsNullOrEmpty(response.Next)) {
				return rows;
			}
			// Prevents an endless loop. With a Count of 250 and 100 rows per page, rows reach 100,
			// 200 and then 250. If Next were still set at 250, or a page came back empty, this
			// throws.
			if (response.Results.Count == 0 || rows.Count >= response.Count) {
				throw new System.IO.InvalidDataException(
					"The World Rank response contained inconsistent pagination.");
			}
			page++;
		}
	}
}
