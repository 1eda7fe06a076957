/*
 * Builds a per-report view of timing data from clocks and their points. It counts positive-time
 * finish and non-finish points per clock and picks one clock for each clock type. It then matches
 * points from the chosen clocks of two types and records how far apart their times are. The
 * constructor does all the work once, and Statistics, Selected and EntrantPoints only read the
 * lookups it fills.
 */
using FenraTor.DAL.Entities;

namespace FenraTor.ImportExport.Services;

internal sealed class TimingReportScope
{
    private readonly Dictionary<ClockTypes, TimingCoverage> _selected;
    private readonly ILookup<TimingPair, Comparison> _comparisons;
    private readonly ILookup<(TimingPair Pair, int CompetitorId), Comparison> _competitorComparisons;
    private readonly ILookup<(int ClockId, int CompetitorId), TimingPoint> _entrantPoints;

    public static IReadOnlyList<ClockTypes> ClockTypesInReport { get; } =
    [
        ClockTypes.Optical,
        ClockTypes.Transponder,
        ClockTypes.Photofinish,
        ClockTypes.Competition,
    ];

    public static IReadOnlyList<(TimingPair Pair, ClockTypes Reference, ClockTypes Candidate)> Pairs { get; } =
    [
        (TimingPair.OpticalTransponder, ClockTypes.Optical, ClockTypes.Transponder),
        (TimingPair.OpticalPhotoFinish, ClockTypes.Optical, ClockTypes.Photofinish),
        (TimingPair.TransponderPhotoFinish, ClockTypes.Transponder, ClockTypes.Photofinish),
        (TimingPair.OpticalCompetition, ClockTypes.Optical, ClockTypes.Competition),
        (TimingPair.TransponderCompetition, ClockTypes.Transponder, ClockTypes.Competition),
        (TimingPair.PhotoFinishCompetition, ClockTypes.Photofinish, ClockTypes.Competition),
    ];

    public TimingReportScope(IEnumerable<TimingClock> clocks, IEnumerable<TimingPoint> points)
    {
        // Points with zero or negative Seconds are dropped here, so they count toward no coverage,
        // selection, entrant list or comparison.
        var byClock = points.Where(x => x.Seconds > 0m).ToLookup(x => x.ClockId);

        Coverage = clocks
            .Select(x => new TimingCoverage(x, byClock[x.Id].Count(p => p.IsFinish), byClock[x.Id].Count(p => !p.IsFinish)))
            .ToArray();

        // Clocks without points are never selected. For each type, the clock with the most points
        // wins, and ties go to the lower Priority, then the lower Id. For example, two optical
        // clocks with 40 points each and priorities 2 and 1 resolve to the priority-1 clock.
        _selected = Coverage
            .Where(x => x.Total > 0)
            .GroupBy(x => x.Clock.Type)
            .ToDictionary(
                x => x.Key,
                x => x
                    .OrderByDescending(c => c.Total)
                    .ThenBy(c => c.Clock.Priority)
                    .ThenBy(c => c.Clock.Id)
                    .First());

        _entrantPoints = _selected.Values.SelectMany(c => byClock[c.Clock.Id])
            .ToLookup(x => (x.ClockId, x.CompetitorId));

        var comparisons = new List<Comparison>();
        foreach (var (pair, reference, candidate) in Pairs)
        {
            // A pair whose reference or candidate type has no selected clock adds no comparisons,
            // so its statistics are calculated over an empty sequence.
            if (!_selected.TryGetValue(reference, out var referenceCoverage) ||
                !_selected.TryGetValue(candidate, out var candidateCoverage)) continue;

            // Duplicate keys on either side produce one comparison per matching combination. Cell
            // is taken from the reference point.
            comparisons.AddRange(byClock[referenceCoverage.Clock.Id]
                .Join(
                    byClock[candidateCoverage.Clock.Id],
                    PointKey,
                    PointKey,
                    (a, b) => new Comparison(pair, a.CompetitorId, a.Cell, a.IsFinish, Math.Abs(a.Seconds - b.Seconds))));
        }

        _comparisons = comparisons.ToLookup(x => x.Pair);
        _competitorComparisons = comparisons.ToLookup(x => (x.Pair, x.CompetitorId));
    }

    public IReadOnlyList<TimingCoverage> Coverage { get; }
    public TimingCoverage? Selected(ClockTypes type) => _selected.GetValueOrDefault(type);

    public TimingStatistics Statistics(
        TimingPair pair,
        OpticalCell? cell = null,
        bool finishOnly = false,
        int? competitorId = null)
    {
        // Two lookups are kept so that a per-competitor query avoids scanning every comparison of
        // the pair. A null cell keeps every cell.
        var values = (competitorId is not null
            ? _competitorComparisons[(pair, competitorId.Value)]
            : _comparisons[pair])
            .Where(x => cell is null || x.Cell == cell)
            .Where(x => !finishOnly || x.IsFinish)
            .Select(x => x.Difference);

        return TimingStatistics.Calculate(values);
    }

    /// <summary>
    /// Yields the selected clock's positive-time points for the competitor, or nothing when that
    /// type has no selected clock.
    /// </summary>
    public IEnumerable<TimingPoint> EntrantPoints(ClockTypes type, int competitorId) =>
        _selected.TryGetValue(type, out var coverage)
            ? _entrantPoints[(coverage.Clock.Id, competitorId)]
            : [];

    /// <summary>
    /// Points match only when competition, competitor, lap and finish flag are all equal.
    /// </summary>
    private static (int CompetitionId, int CompetitorId, decimal Lap, bool IsFinish) PointKey(TimingPoint point) =>
        (point.CompetitionId, point.CompetitorId, point.Lap, point.IsFinish);

    private sealed record Comparison(
        TimingPair Pair,
        int CompetitorId,
        OpticalCell Cell,
        bool IsFinish,
        decimal Difference);
}
