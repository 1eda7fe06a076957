/*
 * Gathers, for one competition, everything needed to review and recalculate its results. That
 * covers the competition with its elimination configuration, the clocks that contributed timing,
 * the stored results with laps and competitors, the clock results behind them and any retained
 * elimination source choices. The public LoadAsync resolves the competition and hands off to the
 * internal overload. That overload can narrow the editable set to one result while still reading
 * every result of the competition for start-list checks. Elimination competitions are validated
 * against their schedule or, when a calculation context was captured earlier, against its start
 * list. The static Map methods turn entities into editor models, and the same mapped clocks,
 * rounds and result ids are shared by the calculation context, the configuration baseline and the
 * snapshot.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.DAL.Support.Elimination;
using FenraTor.Infrastructure.ResultEditing;

namespace FenraTor.RaceController.Services.Results
{
    /// <summary>
    /// Holds no fields, so one instance can serve any number of loads; each call works only through
    /// the IDbContext passed in.
    /// </summary>
    internal sealed class ResultEvidenceLoader
    {
        /// <summary>
        /// Distance id that switches on elimination handling: source selections, schedule
        /// validation and the start-list comparison against a captured context.
        /// </summary>
        private const string EliminationDistanceId = "MS_ELIM";

        /// <summary>
        /// Entry point by id: fails if the competition is gone, otherwise behaves like the internal
        /// overload with no selected result, so every result of the competition is editable.
        /// </summary>
        public async Task<LoadedResultEvidence> LoadAsync(
            IDbContext db,
            int competitionId,
            ResultCalculationContext? captured,
            CancellationToken token)
        {
            var competition = await LoadCompetitionAsync(
                db,
                competitionId,
                token);

            return await LoadAsync(
                db,
                competition,
                captured,
                token);
        }

        /// <summary>
        /// Returns the competition with its elimination configuration and rounds included. A
        /// missing row raises InvalidOperationException, and SingleOrDefaultAsync also throws if
        /// more than one row matches the id.
        /// </summary>
        internal static async Task<Competition> LoadCompetitionAsync(
            IDbContext db,
            int competitionId,
            CancellationToken token)
        {
            return await db.Set<Competition>()
                .Include(x => x.EliminationConfiguration.Rounds)
                .SingleOrDefaultAsync(x => x.CompetitionId == competitionId, token)
                ?? throw new InvalidOperationException(
                    "The competition no longer exists.");
        }

        /// <summary>
        /// selectedResultId limits the editable results, source clock results and selections to one
        /// result; the start list, clocks and baseline participants still cover the whole
        /// competition.
        /// </summary>
        internal async Task<LoadedResultEvidence> LoadAsync(
            IDbContext db,
            Competition competition,
            ResultCalculationContext? captured,
            CancellationToken token,
            int? selectedResultId = null)
        {
            var competitionId = competition.CompetitionId;
            // A captured context is only reused for the competition it was built for; a null
            // context skips this check and a fresh one is built further down.
            if (captured != null && captured.CompetitionId != competitionId)
            {
                throw new InvalidOperationException(
                    "Calculation context belongs to a different competition.");
            }

            var clockResultQuery = db.Set<ClockResult>();
            var pulseQuery = db.Set<Pulse>();
            // A clock counts as used when it holds a clock result for this competition that has a
            // time or status and at least one clock lap, or when it has any pulse recorded for
            // this competition. Ordering by ClockId keeps the mapped clock list stable between
            // loads.
            var clocks = await db.Set<Clock>()
                .Where(clock =>
                    clockResultQuery.Any(source =>
                        source.ClockId == clock.ClockId &&
                        source.Result.CompetitionId == competitionId &&
                        (source.Time != null || source.Status != null) &&
                        source.ClockLaps.Any()) ||
                    pulseQuery.Any(pulse =>
                        pulse.ClockId == clock.ClockId &&
                        pulse.CompetitionId == competitionId))
                .OrderBy(x => x.ClockId)
                .ToListAsync(token);
            IQueryable<Result> baseResultQuery = db.Set<Result>()
                .Where(x => x.CompetitionId == competitionId);
            var includedResultQuery = baseResultQuery
                .Include(x => x.Laps)
                .Include(x => x.Competitor);
            // With a selection, only the chosen result is loaded with its laps and competitor. The
            // full list below is read without includes, and because the context tracks the entity
            // already loaded, that result keeps its loaded navigations.
            if (selectedResultId != null)
            {
                await includedResultQuery
                    .Where(x => x.ResultId == selectedResultId.Value)
                    .LoadAsync(token);
            }

            // Results are ordered by ResultId, so resultIds below is ascending; the comparison
            // against a captured start list relies on that order.
            var results = await (selectedResultId != null
                    ? baseResultQuery
                    : includedResultQuery)
                .OrderBy(x => x.ResultId)
                .ToListAsync(token);

            var editableResults = selectedResultId == null
                ? results.ToArray()
                : results.Where(x => x.ResultId == selectedResultId.Value)
                    .ToArray();

            // Loads individual competitors with their skaters for the editable results so that
            // Name can read Skater.FullName from the tracked competitor.
            var competitorIds = editableResults.Select(x => x.CompetitorId).ToArray();
            await db.Set<IndividualCompetitor>()
                .Include(x => x.Skater)
                .Where(x => competitorIds.Contains(x.CompetitorId))
                .LoadAsync(token);
            // resultIds spans every result of the competition, while sourceResultIds spans only
            // the editable ones. For example, selecting result 12 out of results 10, 11 and 12
            // gives [10, 11, 12] and [12].
            var resultIds = results.Select(x => x.ResultId).ToArray();
            var usedClockIds = clocks.Select(x => x.ClockId).ToArray();
            var sourceResultIds = editableResults.Select(x => x.ResultId)
                .ToArray();
            // Clock results are fetched only for the editable results on the used clocks, with
            // each lap's pulse and race segment included because MapSource reads both.
            var usedSources = await db.Set<ClockResult>()
                .Include(x => x.ClockLaps.Select(l => l.Pulse))
                .Include(x => x.ClockLaps.Select(
                    l => l.ClockRaceSegment))
                .Where(x =>
                    sourceResultIds.Contains(x.ResultId) &&
                    usedClockIds.Contains(x.ClockId))
                .OrderBy(x => x.ClockResultId)
                .ToListAsync(token);
            Dictionary<int, EliminationResultSourceSelection> selections;
            // Selections exist only for elimination distances; other distances get an empty map,
            // so SelectedClockResultId stays null for every projected result. ToDictionaryAsync
            // throws if two selections share a ResultId.
            if (competition.Distance.DistanceId ==
                EliminationDistanceId)
            {
                selections = await db.Set<EliminationResultSourceSelection>()
                    .Where(x => sourceResultIds.Contains(x.ResultId))
                    .ToDictionaryAsync(x => x.ResultId, token);
            }
            else
            {
                selections = new Dictionary<
                    int,
                    EliminationResultSourceSelection>();
            }

            // Each retained selection must point at a loaded clock result of the same result; a
            // selection with no chosen clock result passes. For example, a selection for result 5
            // naming clock result 40 fails if clock result 40 belongs to result 6, or if it was
            // not loaded because its clock is not in the used list.
            foreach (var selection in selections.Values)
            {
                if (selection.SelectedClockResultId != null &&
                    !usedSources.Any(x =>
                        x.ClockResultId ==
                            selection.SelectedClockResultId.Value &&
                        x.ResultId == selection.ResultId))
                {
                    throw new InvalidOperationException(
                        "A retained elimination source belongs to a different " +
                        "or missing result.");
                }
            }

            var configuration = competition.EliminationConfiguration;
            // Elimination competitions cannot proceed without a configuration, since rounds, total
            // laps and the starting and finalist counts come from it.
            if (competition.Distance.DistanceId ==
                    EliminationDistanceId &&
                configuration == null)
            {
                throw new InvalidOperationException(
                    "Elimination configuration is required.");
            }

            // The schedule is validated only when no elimination context was captured; a captured
            // elimination context is instead checked against the current start list further down.
            if (competition.Distance.DistanceId ==
                    EliminationDistanceId &&
                configuration != null &&
                captured?.DistanceId != EliminationDistanceId)
            {
                var validation = EliminationSchedule.Validate(
                    configuration.StartingSkaterCount,
                    configuration.TotalLaps,
                    configuration.FinalistCount,
                    configuration.Rounds.OrderBy(x => x.Sequence));
                // All validation errors are reported together in a single exception, one per line.
                if (!validation.IsValid)
                {
                    throw new InvalidOperationException(
                        string.Join(
                            Environment.NewLine,
                            validation.Errors));
                }

                // The starting count is checked against every result of the competition, not only
                // the editable ones, so a single-result load still sees the full field.
                var startingValidation =
                    EliminationSchedule.ValidateStartingCount(
                        configuration.StartingSkaterCount,
                        results.Count);
                if (!startingValidation.IsValid)
                {
                    throw new InvalidOperationException(
                        string.Join(
                            Environment.NewLine,
                            startingValidation.Errors));
                }
            }

            var editableClocks = clocks.Select(MapClock).ToArray();
            // Rounds are copied in Sequence order; without a configuration the list is empty
            // rather than null.
            var editableRounds = configuration?.Rounds
                    .OrderBy(x => x.Sequence)
                    .Select(x => new EditorEliminationRound
                    {
                        Sequence = x.Sequence,
                        EliminationLap = x.EliminationLap,
                        PlannedEliminationCount = x.PlannedEliminationCount
                    }).ToArray()
                ?? Array.Empty<EditorEliminationRound>();
            // A new context is built when none was captured or the captured one has no DistanceId;
            // otherwise the captured context is reused unchanged, including its clocks and rounds.
            // A captured context without DistanceId still contributes its lap time precision and
            // master clock flag; with no context at all these default to 2 and false. TotalLaps
            // prefers the elimination configuration over the distance's lap count.
            var calculationContext = captured?.DistanceId == null
                ? new ResultCalculationContext
                {
                    CompetitionId = competitionId,
                    DistanceId = competition.Distance.DistanceId,
                    TotalLaps = configuration?.TotalLaps
                        ?? competition.Distance.Laps,
                    ResultIds = resultIds,
                    Clocks = editableClocks,
                    Rounds = editableRounds,
                    StartingSkaterCount =
                        configuration?.StartingSkaterCount ?? 0,
                    FinalistCount = configuration?.FinalistCount ?? 0,
                    LapTimePrecision = captured?.LapTimePrecision ?? 2,
                    IsMasterClock = captured?.IsMasterClock ?? false
                }
                : captured;
            // The captured ids are sorted before comparing with the ascending resultIds, so only
            // membership matters. Captured [7, 3, 5] matches current [3, 5, 7], but a current [3,
            // 5, 7, 9] or [3, 5] throws.
            if (captured?.DistanceId ==
                EliminationDistanceId &&
                !captured.ResultIds.OrderBy(x => x)
                    .SequenceEqual(resultIds))
            {
                throw new InvalidOperationException(
                    "The elimination start list changed after timing opened. " +
                    "Close and reopen the competition.");
            }

            // Projects each editable result the same way MapResult does, taking the selected clock
            // result from the selection map. A missing competitor gives Number 0 and a null Name;
            // IsLapped is false and SprintPoints null for results that are not mass start results;
            // laps are ordered by Number.
            var projectionResults = editableResults.Select(result =>
                new EditorCanonicalResult
                {
                    ResultId = result.ResultId,
                    CompetitorId = result.CompetitorId,
                    Number = result.Competitor?.CNR ?? 0,
                    RaceNumber = result.StartNumber,
                    Name = result.Competitor is IndividualCompetitor individual
                        ? individual.Skater?.FullName
                        : (result.Competitor as TeamCompetitor)?.Name,
                    Rank = result.Rank,
                    Status = result.Status,
                    Time = result.Time,
                    TimeBehind = result.TimeBehind,
                    UsedClockResultId = result.ClockResultId,
                    SelectedClockResultId =
                        selections.TryGetValue(
                            result.ResultId,
                            out var selection)
                            ? selection.SelectedClockResultId
                            : null,
                    UsedClockName = result.UsedClockResult?.Clock?.Name,
                    SourceLabel = result.UsedClockResult?.Clock == null
                        ? null
                        : MapClock(result.UsedClockResult.Clock).SourceLabel,
                    IsLapped = (result as MassStartResult)?.IsLapped == true,
                    SprintPoints =
                        (result as MassStartResult)?.SprintPoints,
                    Fall = result.Fall,
                    IsManualTime = result.IsManualTime,
                    Laps = result.Laps.OrderBy(x => x.Number)
                        .Select(lap => new EditorCanonicalLap
                        {
                            LapId = lap.LapId,
                            ResultId = result.ResultId,
                            ClockLapId = lap.ClockLapId,
                            Number = lap.Number,
                            PassageTime = lap.PassageTime,
                            Time = lap.Time,
                            SprintPoints = lap.SprintPoints,
                            ClockId = lap.ClockLap?.ClockResult?.ClockId,
                            ClockName = lap.ClockLap?.ClockResult?.Clock
                                ?.Name,
                            SourceLabel = lap.ClockLap?.ClockResult?.Clock ==
                                null
                                    ? null
                                    : MapClock(
                                        lap.ClockLap.ClockResult.Clock)
                                            .SourceLabel
                        })
                        .ToArray()
                }).ToArray();

            // Only the clock results of editable results are mapped, and the snapshot and the
            // projection input carry this same list.
            var mappedSources = usedSources
                .Select(MapSource)
                .ToArray();
            // The baseline records the configuration as loaded, including the competition and
            // elimination Modified values, together with the result id, competitor id and start
            // number of every participant.
            var baseline = new EditorConfigurationBaseline
            {
                DistanceId = competition.Distance.DistanceId,
                TotalLaps = configuration?.TotalLaps
                    ?? competition.Distance.Laps,
                CompetitionModified = competition.Modified,
                EliminationModified = configuration?.Modified,
                StartingSkaterCount =
                    configuration?.StartingSkaterCount ?? 0,
                FinalistCount = configuration?.FinalistCount ?? 0,
                Clocks = editableClocks,
                ResultIds = resultIds,
                Rounds = editableRounds,
                Participants = results
                    .Select(x => new EditorResultIdentity
                    {
                        ResultId = x.ResultId,
                        CompetitorId = x.CompetitorId,
                        RaceNumber = x.StartNumber
                    })
                    .ToArray()
            };
            // Precision comes from the effective calculation context, so a reused captured context
            // also decides the snapshot's precision.
            var snapshot = new ResultEditorSnapshot
            {
                EventId = competition.EventId,
                CompetitionId = competitionId,
                Configuration = baseline,
                LapTimePrecision = calculationContext.LapTimePrecision,
                Clocks = editableClocks,
                Results = projectionResults,
                ClockResults = mappedSources
            };

            // Returns the tracked entities alongside their mapped forms; the projection input and
            // the snapshot share the same projected results and mapped source arrays.
            return new LoadedResultEvidence
            {
                Competition = competition,
                Results = results,
                ClockResults = usedSources,
                Clocks = clocks,
                Input = new ResultProjectionInput
                {
                    Context = calculationContext,
                    Results = projectionResults,
                    ClockResults = mappedSources
                },
                Snapshot = snapshot
            };
        }

        /// <summary>
        /// Maps a clock result with its laps ordered by Number, reading each lap's Pulse and
        /// ClockRaceSegment, which LoadAsync includes. A missing pulse yields a default DateTime, a
        /// raw time of 0 and IsManual false. A missing segment leaves RestartLap and SegmentOffset
        /// null.
        /// </summary>
        internal static EditorClockResult MapSource(
            ClockResult source)
        {
            return new EditorClockResult
            {
                ClockResultId = source.ClockResultId,
                ResultId = source.ResultId,
                ClockId = source.ClockId,
                Created = source.Created,
                Modified = source.Modified,
                Time = source.Time,
                Status = source.Status,
                Rank = source.Rank,
                TimeBehind = source.TimeBehind,
                Laps = source.ClockLaps.OrderBy(x => x.Number)
                    .Select(lap => new EditorClockLap
                    {
                        ClockLapId = lap.ClockLapId,
                        ClockResultId = source.ClockResultId,
                        PulseId = lap.PulseId,
                        PulseModified = lap.Pulse?.Modified
                            ?? default(DateTime),
                        PulseRawTime = lap.Pulse?.RawTime ?? 0m,
                        Created = lap.Created,
                        Modified = lap.Modified,
                        Number = lap.Number,
                        IsLap = lap.IsLap,
                        RestartLap = lap.ClockRaceSegment?.RestartLap,
                        SegmentOffset =
                            lap.ClockRaceSegment?.Offset,
                        IsManual = lap.Pulse?.Type ==
                            PulseTypes.ManualPassing,
                        Loop = lap.Loop,
                        PassageTime = lap.PassageTime,
                        Time = lap.Time
                    })
                    .ToArray()
            };
        }

        /// <summary>
        /// Unknown clock type codes map to Unkown.
        /// </summary>
        internal static EditorClock MapClock(Clock clock)
        {
            // The code match is exact and case-sensitive, and a null code also falls to the
            // default arm.
            return new EditorClock
            {
                ClockId = clock.ClockId,
                Priority = clock.Priority,
                Name = clock.Name,
                ClockType = clock.ClockTypeDbValue switch
                {
                    "O" => ClockTypes.Optical,
                    "T" => ClockTypes.Transponder,
                    "P" => ClockTypes.Photofinish,
                    "C" => ClockTypes.Competition,
                    "M" => ClockTypes.Manual,
                    _ => ClockTypes.Unkown
                }
            };
        }

        /// <summary>
        /// Standalone counterpart of the projection in LoadAsync for a single result.
        /// selectedSource is copied straight into SelectedClockResultId and defaults to null.
        /// Competitor, skater, lap and clock navigations are read as they stand, with
        /// null-conditional fallbacks where an entity may be absent.
        /// </summary>
        internal static EditorCanonicalResult MapResult(
            Result result,
            int? selectedSource = null)
        {
            return new EditorCanonicalResult
            {
                ResultId = result.ResultId,
                CompetitorId = result.CompetitorId,
                Number = result.Competitor?.CNR ?? 0,
                RaceNumber = result.StartNumber,
                Name = result.Competitor is IndividualCompetitor individual
                    ? individual.Skater?.FullName
                    : (result.Competitor as TeamCompetitor)?.Name,
                Rank = result.Rank,
                Status = result.Status,
                Time = result.Time,
                TimeBehind = result.TimeBehind,
                UsedClockResultId = result.ClockResultId,
                SelectedClockResultId = selectedSource,
                UsedClockName = result.UsedClockResult?.Clock?.Name,
                SourceLabel = result.UsedClockResult?.Clock == null
                    ? null
                    : MapClock(result.UsedClockResult.Clock).SourceLabel,
                IsLapped = (result as MassStartResult)?.IsLapped == true,
                SprintPoints = (result as MassStartResult)?.SprintPoints,
                Fall = result.Fall,
                IsManualTime = result.IsManualTime,
                Laps = result.Laps.OrderBy(x => x.Number)
                    .Select(lap => new EditorCanonicalLap
                    {
                        LapId = lap.LapId,
                        ResultId = result.ResultId,
                        ClockLapId = lap.ClockLapId,
                        Number = lap.Number,
                        PassageTime = lap.PassageTime,
                        Time = lap.Time,
                        SprintPoints = lap.SprintPoints,
                        ClockId = lap.ClockLap?.ClockResult?.ClockId,
                        ClockName = lap.ClockLap?.ClockResult?.Clock?.Name,
                        SourceLabel = lap.ClockLap?.ClockResult?.Clock == null
                            ? null
                            : MapClock(
                                lap.ClockLap.ClockResult.Clock)
                                    .SourceLabel
                    })
                    .ToArray()
            };
        }
    }
}
