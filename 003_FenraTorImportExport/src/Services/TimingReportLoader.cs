/*
 * Loads one event's timing data and shapes it into a TimingReportData, with one scope per
 * competition and, when no competition was picked, one for the whole event. LoadAsync runs every
 * query on a single untracked context, narrowing to one competition when competitionId has a
 * value. It hands plain lists to Create, which can also be fed in-memory data. Create joins
 * finishes and lap crossings to their results, works out each point's optical cell, drops
 * duplicate points and groups them by competition.
 */
using System.Data.Entity;
using FenraTor.DAL;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;

namespace FenraTor.ImportExport.Services;

// Gathers the data the timing reports need straight from the database: the event, its
// competitions and entries, the report clocks and their finish times and lap crossings.
internal static class TimingReportLoader
{
    public static async Task<TimingReportData> LoadAsync(IDbContextFactory factory, int eventId, int? competitionId)
    {
        // Lets the query lambdas compare against a plain int; it is only consulted when
        // competitionId has a value, because every filter first checks !competitionId.HasValue.
        var selectedId = competitionId.GetValueOrDefault();
        using var db = factory.GetDbContext();

        // SingleAsync throws when the event id does not exist, so a missing event fails here
        // rather than producing an empty report.
        var skatingEvent = await db.Set<Event>().AsNoTracking()
            .Include(x => x.Track)
            .SingleAsync(x => x.EventId == eventId)
            .ConfigureAwait(false);

        var competitions = await db.Set<Competition>().AsNoTracking()
            .Include(x => x.EliminationConfiguration)
            .Where(x => x.EventId == eventId && (!competitionId.HasValue || x.CompetitionId == selectedId))
            .OrderBy(x => x.ScheduleNumber)
            .ThenBy(x => x.ScheduleTime)
            .ThenBy(x => x.CompetitionId)
            .ToListAsync()
            .ConfigureAwait(false);

        // An empty list is fine for a whole-event report, but a selected competition that matched
        // nothing is reported as an error.
        if (competitionId != null && competitions.Count == 0)
        {
            throw new InvalidOperationException("The selected competition is no longer part of this event.");
        }

        var results = await db.Set<Result>()
            .Where(x => x.Competition.EventId == eventId && (!competitionId.HasValue || x.CompetitionId == selectedId))
            .AsNoTracking()
            .Include(x => x.Competitor)
            .ToListAsync()
            .ConfigureAwait(false);

        var individualCompetitors = await db.Set<IndividualCompetitor>().AsNoTracking()
            .Include(x => x.Skater)
            .Where(x => x.EventId == eventId)
            .ToListAsync()
            .ConfigureAwait(false);

        var teamCompetitors = await db.Set<TeamCompetitor>().AsNoTracking()
            .Where(x => x.EventId == eventId)
            .ToListAsync()
            .ConfigureAwait(false);

        // ToDictionary throws on a repeated CompetitorId, and the Add below throws if a team
        // shares an id with an individual. Name and country may be null when the skater or country
        // is missing.
        var names = individualCompetitors.ToDictionary(
            x => x.CompetitorId,
            x => (x.Skater?.FullName, x.Skater?.Country?.Code));
        foreach (var team in teamCompetitors)
        {
            names.Add(team.CompetitorId, (team.Name, team.Country?.Code));
        }

        // The clock filter uppercases the stored type before comparing it with these values.
        var reportTypes = TimingReportScope.ClockTypesInReport
            .Select(x => DbEnum.GetDbValue(x))
            .ToArray();

        var clocks = await db.Set<Clock>().AsNoTracking()
            .Where(x => reportTypes.Contains(x.ClockTypeDbValue.ToUpper()))
            .OrderBy(x => x.ClockId)
            .ToListAsync()
            .ConfigureAwait(false);

        // A clock whose Name is null or whitespace is shown by its TimingDevice instead.
        var clockInfo = clocks
            .Select(x => new TimingClock(x.ClockId, x.ClockType, x.Priority,
                string.IsNullOrWhiteSpace(x.Name) ? x.TimingDevice : x.Name))
            .ToArray();
        var clockIds = clockInfo.Select(x => x.Id).ToArray();

        // Left as an unexecuted query so finishes and passages share the same clock, event and
        // competition filter.
        var clockResults = db.Set<ClockResult>()
            .Where(x => clockIds.Contains(x.ClockId)
                        && x.Result.Competition.EventId == eventId
                        && (!competitionId.HasValue || x.Result.CompetitionId == selectedId));

        // Newest first (Modified, then id). Create keeps the first point per key, so the most
        // recent finish for a result and clock wins.
        var finishes = await clockResults
            .Where(x => x.Time > 0 && x.Status == ResultStatus.Finished)
            .OrderByDescending(x => x.Modified).ThenByDescending(x => x.ClockResultId)
            .Select(x => new { x.ResultId, x.ClockId, Time = x.Time!.Value })
            .ToListAsync()
            .ConfigureAwait(false);

        // Only lap crossings with a positive number and time. The same newest-first order makes
        // the latest crossing of a lap survive de-duplication.
        var passages = await clockResults
            .SelectMany(x => x.ClockLaps)
            .Where(x => x.IsLap && x.Number > 0 && x.PassageTime > 0)
            .OrderByDescending(x => x.Modified).ThenByDescending(x => x.ClockLapId)
            .Select(x => new { x.ClockResult.ResultId, x.ClockResult.ClockId, x.Number, x.PassageTime, Type = x.Pulse!.Type })
            .ToListAsync()
            .ConfigureAwait(false);

        return Create(
            skatingEvent,
            competitions,
            results,
            names,
            clockInfo,
            finishes.Select(x => new Finish(x.ResultId, x.ClockId, x.Time)),
            passages.Select(x => new Passage(x.ResultId, x.ClockId, x.Number, x.PassageTime, x.Type)),
            competitionId == null);
    }

    internal static TimingReportData Create(
        Event skatingEvent,
        IReadOnlyList<Competition> competitions,
        IReadOnlyList<Result> results,
        IReadOnlyDictionary<int, (string? Name, string? Country)> names,
        IReadOnlyList<TimingClock> clocks,
        IEnumerable<Finish> finishes,
        IEnumerable<Passage> passages,
        bool completeEvent)
    {
        // Elimination mass starts ("MS_ELIM") take their lap count from the elimination
        // configuration; other distances use Distance.Laps. Either may be null.
        var competitionInfo = competitions.ToDictionary(x => x.CompetitionId, x => (
            Competition: x,
            Laps: x.Distance?.DistanceId == "MS_ELIM"
                ? x.EliminationConfiguration?.TotalLaps
                : x.Distance?.Laps));
        // Finishes and passages of results outside the listed competitions are skipped through
        // this map.
        var resultsById = results.Where(x => competitionInfo.ContainsKey(x.CompetitionId)).ToDictionary(x => x.ResultId);
        var clockTypes = clocks.ToDictionary(x => x.Id, x => x.Type);
        var entrants = results.ToLookup(x => x.CompetitionId);

        TimingEntrant ToEntrant(Result r) => TimingReportLoader.ToEntrant(r,
            names.GetValueOrDefault(r.CompetitorId));

        var lapPassages = passages
            .Where(x => resultsById.ContainsKey(x.ResultId))
            .ToLookup(x => (x.ResultId, x.ClockId));

        // The cell is only derived for optical clocks and non-manual pulses. clockTypes[clockId]
        // throws for a clock not in the list.
        TimingPoint ToLap(Result entrant, int clockId, decimal lap, bool finish, decimal seconds, PulseTypes? pulseType) =>
            new(entrant.CompetitionId, entrant.CompetitorId, clockId, lap, finish, seconds,
                clockTypes[clockId] == ClockTypes.Optical && pulseType != PulseTypes.ManualPassing
                    ? GetOpticalCell(entrant, competitionInfo[entrant.CompetitionId].Competition.Distance, lap)
                    : OpticalCell.Unknown);

        var timingPoints = new List<TimingPoint>();
        foreach (var finish in finishes)
        {
            if (!resultsById.TryGetValue(finish.ResultId, out var entrant)) continue;
            // With no lap count, y.Lap == lap never matches, so file stays null and the finish is
            // recorded at lap 0.
            var lap = competitionInfo[entrant.CompetitionId].Laps;
            var crossings = lapPassages[(finish.ResultId, finish.ClockId)];
            var file = crossings.FirstOrDefault(y => y.Lap == lap);

            // A mass start's finish is dropped when its crossings never reach the final lap,
            // unless it was taken on the manual clock.
            if (entrant is MassStartResult && clockTypes[finish.ClockId] != ClockTypes.Manual
                && crossings.Any() && file is null)
            {
                continue;
            }

            // Example: a finish of 350.12 on an optical clock in a 16-lap race with a lap-16
            // crossing becomes a finish point at lap 16. It uses that crossing's pulse type for
            // the cell.
            timingPoints.Add(ToLap(entrant, finish.ClockId, lap.GetValueOrDefault(), true, finish.Time, file?.PulseType));
        }

        // The indexer cannot miss because lapPassages was filtered by resultsById. Crossings at or
        // past the final lap are left out, since the finish covers them, and all are kept when the
        // lap count is unknown.
        foreach (var passage in lapPassages.SelectMany(x => x))
        {
            var entrant = resultsById[passage.ResultId];
            var lap = competitionInfo[entrant.CompetitionId].Laps;
            if (lap is null || passage.Lap < lap.Value)
            {
                timingPoints.Add(ToLap(entrant, passage.ClockId, passage.Lap, false, passage.Time, passage.PulseType));
            }
        }

        // DistinctBy keeps the first point per key. IsFinish in the key stops a finish and a
        // crossing at the same lap from replacing each other.
        var points = timingPoints
            .DistinctBy(x => (x.CompetitionId, x.CompetitorId, x.ClockId, x.Lap, x.IsFinish))
            .ToLookup(x => x.CompetitionId);

        // Entrants are ordered by start number, then armband or cap number, then result id.
        var reportCompetitions = competitions.Select(x => new TimingCompetition(
            x.CompetitionId,
            x.ScheduleNumber,
            x.Name,
            x.CategoryDisplayValue,
            x.ScheduleTime,
            entrants[x.CompetitionId]
                .OrderBy(r => r.StartNumber)
                .ThenBy(StartOrder)
                .ThenBy(r => r.ResultId)
                .Select(ToEntrant)
                .ToArray(),
            new TimingReportScope(clocks, points[x.CompetitionId]))).ToArray();

        // The event-wide scope only exists when completeEvent is set; LoadAsync sets it when no
        // competition was selected.
        return new TimingReportData(
            skatingEvent.Name,
            skatingEvent.Track?.Name,
            skatingEvent.Start,
            skatingEvent.End,
            reportCompetitions,
            completeEvent ? new TimingReportScope(clocks, points.SelectMany(x => x)) : null);
    }

    /// <summary>
    /// Tie-breaker after start number; result types not listed sort as 0.
    /// </summary>
    private static int StartOrder(Result result) => result switch
    {
        IndividualResult x => x.ArmbandDbValue,
        TeamResult x => x.ArmbandDbValue,
        MassStartResult x => x.CapNumber,
        _ => 0
    };

    /// <summary>
    /// Time is only shown when the status is null or finished and the time is positive; a finished
    /// entrant shows "FIN" instead of its short code. The cap number is only given when it is
    /// positive.
    /// </summary>
    private static TimingEntrant ToEntrant(Result result, (string? Name, string? Country) identity) => new(
        result.CompetitorId,
        result.ResultId,
        result.StartNumber,
        result switch
        {
            IndividualResult x => x.StartLane == Lanes.Inner ? "IN" : "OUT",
            TeamResult x => x.StartLocationDisplay,
            _ => null
        },
        result.Competitor?.CNR,
        result is MassStartResult m && m.CapNumber > 0 ? m.CapNumber : null,
        identity.Name,
        identity.Country,
        result.Status == ResultStatus.Finished ? "FIN" : result.StatusShortCode,
        result.Status is null or ResultStatus.Finished && result.Time > 0 ? result.Time : null);

    /// <summary>
    /// Individuals need a whole, positive lap and a known total distance, with the lane coming from
    /// IndividualResult.GetLane. Teams need a relay or pursuit distance. Example: StartLocation 1
    /// at lap 3 gives (1+6)%2 = 1, Outer. At lap 2.5 it gives (1+5)%2 = 0, Inner.
    /// </summary>
    private static OpticalCell GetOpticalCell(Result entrant, Distance? distance, decimal lap) => (entrant, distance?.TotalDistance) switch
    {
        (IndividualResult x, { } total) when lap > 0 && lap == decimal.Truncate(lap)
            => IndividualResult.GetLane(x.StartLane, (int) lap, total) != Lanes.Inner
                ? OpticalCell.Outer
                : OpticalCell.Inner,
        // For a team, start locations alternate; odd is the outer location.
        (TeamResult x, _) when lap > 0 && distance?.DistanceType is DistanceType.TeamRelay or DistanceType.TeamPursuit
            => (int) (((int) x.StartLocation + lap * 2) % 2) != 0 ? OpticalCell.Outer : OpticalCell.Inner,
        _ => OpticalCell.Unknown
    };

    internal sealed record Finish(int ResultId, int ClockId, decimal Time);

    /// <summary>
    /// Lap is a decimal, so fractional laps can reach the optical-cell logic. PulseType defaults to
    /// null when the crossing has no known pulse.
    /// </summary>
    internal sealed record Passage(int ResultId, int ClockId, decimal Lap, decimal Time, PulseTypes? PulseType = null);
}
