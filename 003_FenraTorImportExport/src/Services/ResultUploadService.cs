using RestSharp;
using FenraTor.API.Client;
using FenraTor.API.Model;
using FenraTor.API.Model.Abstract;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using static System.Data.Entity.QueryableExtensions;
using static System.Linq.Queryable;

namespace FenraTor.ImportExport.Services;

/// <summary>
/// Pushes a distance run's local timing results to the server.
/// </summary>
public sealed class ResultUploadService
{
	private readonly Func<IDbContext> _contextFactory;
	private readonly IResultApiClient _api;

	/// <summary>Creates the service; a new context is created from the factory for each upload.</summary>
	public ResultUploadService(Func<IDbContext> contextFactory, IResultApiClient api)
	{
		_contextFactory = contextFactory;
		_api = api;
	}

	/// <summary>
	/// Synchronizes the local results for the competition with the server's copies, in line with the
	/// distance discipline: individual, mass start, and team distances alike. Returns the number of
	/// results sent, updated, or deleted.
	/// </summary>
	public async Task<int> UploadAsync(string isuId, int scheduleNumber)
	{
		using var context = _contextFactory();

		// SingleOrDefaultAsync throws if more than one competition matches the event and schedule
		// number. No match ends the upload before any server call is made.
		var competition = await context.Set<Competition>()
			.SingleOrDefaultAsync(x => x.Event.IsuId == isuId && x.ScheduleNumber == scheduleNumber);
		if (competition is null) throw new InvalidOperationException($"Local competition not found: {isuId}, {scheduleNumber}.");

		// Team pursuit, team sprint and relay distances all share the team result format and
		// comparer.
		switch (competition.Distance.DistanceType)
		{
			case DistanceType.IndividualDistance:
				List<ApiIndividualResult> individualResults = await ReadIndividualResults(context, competition);
				return await SynchronizeAsync(isuId, scheduleNumber, individualResults, new ApiIndividualResultComparer());
			case DistanceType.MassStart:
				List<ApiMassStartResult> massStartResults = await ReadMassStartResults(context, competition);
				return await SynchronizeAsync(isuId, scheduleNumber, massStartResults, new ApiMassStartResultComparer());
			case DistanceType.TeamPursuit:
			case DistanceType.TeamSprint:
			case DistanceType.TeamRelay:
				List<ApiTeamResult> teamResults = await ReadTeamResults(context, competition);
				return await SynchronizeAsync(isuId, scheduleNumber, teamResults, new ApiTeamResultComparer());
			default:
				throw new ArgumentOutOfRangeException(nameof(competition.Distance.DistanceType));
		}
	}

	/// <summary>
	/// Reconciles the server's collection with the local results: results present on both sides are updated,
	/// new ones created, and ones missing locally deleted.
	/// </summary>
	internal async Task<int> SynchronizeAsync<T>(
		string isuId, int scheduleNumber, List<T> results, IEqualityComparer<T> comparer) where T : ApiResult, new()
	{
		List<T> serverResults = await _api.ResultListEndPointAsync<T>(isuId, scheduleNumber);

		// Which server results get updated, created or deleted depends entirely on the comparer,
		// so it must match results by identity, not by every field. Otherwise a changed time would
		// turn an update into a delete plus a create.
		List<T> updates = [.. results.Intersect(serverResults, comparer)];
		List<T> creates = [.. results.Except(serverResults, comparer)];
		List<T> deletes = [.. serverResults.Except(results, comparer)];

		// Deletes are sent before the bulk PUT and POST, one call per result, each identified by
		// the server copy's Identifier. A local result never has to carry a server identifier for
		// this.
		foreach (T result in deletes)
			await Task.Run(() =>
				_api.ResultDetailEndPoint<T>(isuId, scheduleNumber, result.Identifier, default, Method.DELETE));

		// An empty list skips the request entirely, so a competition with no local results only
		// issues deletes.
		if (updates.Any()) await _api.ResultListEndPointAsync(isuId, scheduleNumber, updates, Method.PUT);
		if (creates.Any()) await _api.ResultListEndPointAsync(isuId, scheduleNumber, creates, Method.POST);

		// Each result is counted once in its category. With 5 local results, 3 of them already on
		// the server and 2 server results missing locally, the count is 3 + 2 + 2 = 7.
		return updates.Count + creates.Count + deletes.Count;
	}

	/// <summary>
	/// Queries the local individual event results for the competition and converts them to the API format.
	/// </summary>
	private static async Task<List<ApiIndividualResult>> ReadIndividualResults(IDbContext context, Competition competition)
	{
		// This loads the event's competitors and skaters into the context first, so that the cast
		// to IndividualCompetitor and the ApiIdentifier read below find them already tracked.
		await context.Set<IndividualCompetitor>()
			.Include(x => x.Skater)
			.Where(x => x.EventId == competition.EventId)
			.LoadAsync();

		List<IndividualResult> results = await context.Set<IndividualResult>()
			.Include(x => x.Competitor)
			.Include(x => x.Laps)
			.Where(x => x.CompetitionId == competition.CompetitionId)
			.ToListAsync();

		// Armband is sent as the lower-case name of the local value, and every result is marked
		// official.
		return results.Select(result => new ApiIndividualResult
		{
			Competition = competition.ScheduleNumber,
			Competitor = ((IndividualCompetitor)result.Competitor).ApiIdentifier,
			Status = (int?)result.Status,
			Rank = result.Rank,
			Time = result.Time,
			StartNumber = result.StartNumber,
			Armband = result.Armband.ToString().ToLowerInvariant(),
			IsOfficial = true,
			Laps = [.. result.Laps.Select(lap => new ApiIndividualLap { Number = (int)lap.Number, Time = lap.Time, PassageTime = lap.PassageTime })]
		}).ToList();
	}

	/// <summary>
	/// Queries the local mass start event results for the competition and converts them to the API format.
	/// </summary>
	private static async Task<List<ApiMassStartResult>> ReadMassStartResults(IDbContext context, Competition competition)
	{
		await context.Set<IndividualCompetitor>()
			.Include(x => x.Skater)
			.Where(x => x.EventId == competition.EventId)
			.LoadAsync();

		List<MassStartResult> results = await context.Set<MassStartResult>()
			.Include(x => x.Competitor)
			.Include(x => x.Laps)
			.Where(x => x.CompetitionId == competition.CompetitionId)
			.ToListAsync();

		return results.Select(result => new ApiMassStartResult
		{
			Competition = competition.ScheduleNumber,
			Competitor = ((IndividualCompetitor)result.Competitor).ApiIdentifier,
			Status = (int?)result.Status,
			Rank = result.Rank,
			Time = result.Time,
			CapNumber = result.CapNumber,
			SprintPoints = result.SprintPoints,
			Laps = [.. result.Laps.Select(lap => new ApiMassStartLap
			{
				Number = (int)lap.Number,
				Time = lap.Time,
				PassageTime = lap.PassageTime,
				SprintPoints = lap.SprintPoints
			})]
		}).ToList();
	}

	/// <summary>
	/// Queries the local team event results for the competition and converts them to the API format, including
	/// the first three team members by member number.
	/// </summary>
	private static async Task<List<ApiTeamResult>> ReadTeamResults(IDbContext context, Competition competition)
	{
		// Members and their skaters are loaded up front because the projection below walks Members
		// and each member's Competitor for every result.
		await context.Set<TeamCompetitor>()
			.Include(x => x.Members.Select(member => member.Competitor.Skater))
			.Where(x => x.EventId == competition.EventId)
			.LoadAsync();

		List<TeamResult> results = await context.Set<TeamResult>()
			.Include(x => x.Competitor)
			.Include(x => x.Laps)
			.Where(x => x.CompetitionId == competition.CompetitionId)
			.ToListAsync();

		return results.Select(result => new ApiTeamResult
		{
			Competition = competition.ScheduleNumber,
			Team = ((TeamCompetitor)result.Competitor).ApiIdentifier,
			Status = (int?)result.Status,
			Rank = result.Rank,
			Time = result.Time,
			StartNumber = result.StartNumber,
			Armband = result.Armband.ToString().ToLowerInvariant(),
			IsOfficial = true,
			ActiveMembers = [.. ((TeamCompetitor)result.Competitor).Members.OrderBy(member => member.Number).Take(3).Select(member => member.Competitor.ApiIdentifier)],
			Laps = [.. result.Laps.Select(lap => new ApiTeamLap { Number = lap.Number, Time = lap.Time, PassageTime = lap.PassageTime })]
		}).ToList();
	}
}
