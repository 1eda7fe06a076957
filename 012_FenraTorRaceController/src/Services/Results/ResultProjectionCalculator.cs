/*
 * Rebuilds race results from raw clock observations. For each existing result it picks one clock
 * result and, per lap number, one lap observation, preferring a lower clock priority value, then
 * the previously used id, then the earliest Created, then the lowest id. The picks become DAL
 * result entities typed by distance, which are then ranked and mapped back to editor results.
 * Distances with id "MS_ELIM" instead choose the result through official evidence selection, and
 * an elimination adapter then overrides status, time, laps and the used clock result.
 * Passing-sequence issues and finished-without-time issues are attached to the returned
 * projection.
 */
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure.ResultEditing;
using FenraTor.RaceController.Models;

namespace FenraTor.RaceController.Services.Results;

/// <summary>Pure projection entry point consuming the canonical editor snapshot.</summary>
public sealed class ResultProjectionCalculator
{
    public ResultProjection Calculate(ResultProjectionInput input)
    {
        // A null input and an input without a context both throw here.
        if (input?.Context == null) throw new ArgumentException("A calculation context is required.", nameof(input));
        var context = input.Context; var distance = new Distance(context.DistanceId);
        var massStart = distance.DistanceType == DistanceType.MassStart;
        // Elimination is recognised only by this exact distance id, not by the distance type.
        var isElimination = context.DistanceId == "MS_ELIM";
        // ToDictionary throws on a duplicate ClockId; a smaller priority value ranks first in
        // every ordering below.
        var priorities = context.Clocks.ToDictionary(x => x.ClockId, x => x.Priority);
        // Observations from clocks absent from the context are dropped from both result and lap
        // selection.
        var observations = input.ClockResults.Where(x => priorities.ContainsKey(x.ClockId)).ToList();
        var selectedResults = new Dictionary<int, EditorClockResult>();
        var selectedLaps = new Dictionary<int, List<EditorCanonicalLap>>();
        var entities = new List<Result>();
        foreach (var old in input.Results)
        {
            var observedResults = observations.Where(x => x.ResultId == old.ResultId).ToList();
            // Only observations with a status compete for the result, while lap selection below
            // uses every observation of the result.
            var candidates = observedResults.Where(x => x.Status.HasValue).ToList();
            // Elimination prefers the editor's selected clock result and falls back to the used
            // one; other distances only favour the used one.
            var selectedSource = isElimination ? old.SelectedClockResultId ?? old.UsedClockResultId : old.UsedClockResultId;
            // Outside elimination the pick is the first candidate by priority, then the previously
            // used id, Created and id; e.g. a priority 1 clock beats a previously used priority 2
            // clock. It is null when no candidate has a status.
            EditorClockResult? selected;
            if (isElimination)
            {
                var official = OfficialEvidenceSelection.SelectCompletedResult(candidates.Select(x => new OfficialClockResultCandidate
                {
                    ClockResultId = x.ClockResultId, ResultId = x.ResultId, ClockPriority = priorities[x.ClockId], Created = x.Created, Status = x.Status, Time = x.Time,
                }).ToArray(), selectedSource);
                // Maps the official choice back onto the candidate with the same ClockResultId.
                selected = official is null ? null : candidates.Single(x => x.ClockResultId == official.ClockResultId);
            }
            else selected = candidates.OrderBy(x => priorities[x.ClockId]).ThenByDescending(x => x.ClockResultId == selectedSource ? 1 : 0)
                    .ThenBy(x => x.Created).ThenBy(x => x.ClockResultId).FirstOrDefault();
            // A null selection is stored as is; a duplicate ResultId in input.Results makes Add
            // throw.
            selectedResults.Add(old.ResultId, selected!);
            var laps = new List<EditorCanonicalLap>();
            // Starting at zero makes the first lap's time equal to its passage time.
            decimal previousPassage = default;
            foreach (var group in observations.Where(x => x.ResultId == old.ResultId).SelectMany(source => source.Laps.Where(x => x.IsLap).Select(lap => new { Source = source, Lap = lap })).GroupBy(x => x.Lap.Number).OrderBy(x => x.Key))
            {
                // Reuses the stored LapId for this lap number; duplicate lap numbers in the old
                // result make SingleOrDefault throw.
                var previousLap = old.Laps.SingleOrDefault(x => x.Number == group.Key);
                var chosenObservation = group.OrderBy(x => priorities[x.Source.ClockId])
                    .ThenByDescending(x => x.Lap.ClockLapId == previousLap?.ClockLapId ? 1 : 0)
                    .ThenBy(x => x.Lap.Created).ThenBy(x => x.Lap.ClockLapId).First();
                var chosen = chosenObservation.Lap;
                // Time is the gap to the previously chosen passage, e.g. 30.5 then 61.2 gives
                // 30.7, except on a restart lap with a segment offset, where the clock's own Time
                // is kept.
                laps.Add(new EditorCanonicalLap
                {
                    LapId = previousLap?.LapId ?? 0, ResultId = old.ResultId, Number = chosen.Number, ClockLapId = chosen.ClockLapId, PassageTime = chosen.PassageTime,
                    ClockId = chosenObservation.Source.ClockId, ClockName = context.Clocks.Single(x => x.ClockId == chosenObservation.Source.ClockId).Name,
                    Time = chosen.RestartLap == chosen.Number && chosen.SegmentOffset != null ? chosen.Time : chosen.PassageTime - previousPassage,
                });
                previousPassage = chosen.PassageTime;
            }
            selectedLaps.Add(old.ResultId, laps);
            // IndividualDistance gives IndividualResult, mass start gives MassStartResult carrying
            // IsLapped, and any other type gives TeamResult.
            Result entity = !massStart ? distance.DistanceType == DistanceType.IndividualDistance ? new IndividualResult() : new TeamResult() : new MassStartResult { IsLapped = old.IsLapped };
            entity.ResultId = old.ResultId; entity.CompetitionId = context.CompetitionId; entity.CompetitorId = old.CompetitorId; entity.Fall = old.Fall;
            // Status, time and clock result stay null when nothing was selected.
            entity.IsManualTime = old.IsManualTime; entity.Status = selected?.Status; entity.Time = selected?.Time; entity.ClockResultId = selected?.ClockResultId;
            entity.Laps = laps.Select(lap => new Lap { LapId = lap.LapId, ResultId = old.ResultId, Number = lap.Number, ClockLapId = lap.ClockLapId, PassageTime = lap.PassageTime, Time = lap.Time }).ToList();
            entities.Add(entity);
        }
        EliminationProjection? elimination = null;
        if (isElimination)
        {
            // The adapter works from the raw selections, not from the entities built above.
            elimination = EliminationProjectionAdapter.Calculate(context, selectedLaps, selectedResults);
            var eliminated = elimination.CompletedRounds.SelectMany(x => x.EliminatedResultIds).ToHashSet();
            foreach (var projected in elimination.Participants)
            {
                var entity = entities.Single(x => x.ResultId == projected.ResultId);
                entity.Status = projected.Status; entity.Time = projected.Time;
                entity.Laps = entity.Laps.Where(x => EliminationProjectionService.ShouldRetainOfficialLap(projected, (int)x.Number)).ToList();
                // The clock result stays linked for a non-finished status that was not eliminated
                // in a completed round, or for a finish on the final lap; otherwise it is cleared.
                entity.ClockResultId = projected.Status != null && projected.Status != ResultStatus.Finished && !eliminated.Contains(projected.ResultId)
                    || projected.Status == ResultStatus.Finished && projected.TerminalLapNumber == context.TotalLaps ? selectedResults[entity.ResultId]?.ClockResultId : null;
            }
            // The cast requires each entity to be a MassStartResult.
            EliminationResultRanking.Rank(entities.Cast<MassStartResult>().ToList());
        }
        else if (massStart)
        {
            // Sprint points are written onto the same entity objects before the mass-start ranking
            // runs.
            AssignSprintPoints(distance, entities.Cast<MassStartResult>().ToList());
            MassStartResult.RankMassStartResults(entities.Cast<MassStartResult>().ToList(), context.LapTimePrecision);
        }
        else BaseResultEntity.RankResults(entities, context.LapTimePrecision);
        // SelectedClockResultId is exposed only for elimination, and a clock name is looked up
        // only when a clock result is still linked.
        var projectedResults = entities.Select(result => Map(result, input.Results.Single(x => x.ResultId == result.ResultId),
            isElimination ? selectedResults[result.ResultId]?.ClockResultId : null, selectedLaps[result.ResultId],
            result.ClockResultId == null ? null : context.Clocks.Single(x => x.ClockId == selectedResults[result.ResultId].ClockId).Name)).ToArray();
        var projection = new ResultProjection { Results = projectedResults, Elimination = elimination };
        var issues = new PassingSequenceValidator().ValidateCanonicalProjection(projection).ToList();
        // A finished selection without a time is reported, keyed by result and the selected clock.
        issues.AddRange(selectedResults.Where(x => x.Value is { Status: ResultStatus.Finished, Time: null }).Select(x => new ResultEditorIssue
        { Code = "FinishedResultRequiresTime", Key = new MeasurementRowKey(x.Key, x.Value.ClockId, null) }));
        // The first projection only fed the validator; the returned one carries the issues.
        return new ResultProjection { Results = projectedResults, Elimination = elimination, Issues = issues.AsReadOnly() };
    }

    /// <summary>
    /// Sprint laps get dense ranks by passage time, so 10.0, 10.0, 11.2 give ranks 1, 1 and 2, and
    /// each lap receives the points for its rank, or null when no sprint entry has that rank.
    /// </summary>
    private static void AssignSprintPoints(Distance distance, IList<MassStartResult> results)
    {
        foreach (var sprint in distance.SprintPoints().GroupBy(x => x.Lap))
        {
            var final = sprint.Key == distance.Laps;
            var ordered = results.SelectMany(result => result.Laps.Where(x => x.Number == sprint.Key).Select(lap => new { Result = result, Lap = lap }))
                .OrderBy(x => final ? x.Result.Status : null).ThenBy(x => x.Lap.PassageTime).ToList();
            decimal? previous = null; var rank = 0;
            foreach (var entry in ordered)
            {
                if (previous != entry.Lap.PassageTime) rank++;
                entry.Lap.SprintPoints = sprint.FirstOrDefault(x => x.Rank == rank)?.Points;
                previous = entry.Lap.PassageTime;
            }
        }
        // Totals are set only for results still linked to a clock result, and a lapped competitor
        // only counts final-lap points.
        foreach (var result in results.Where(x => x.ClockResultId != null))
            result.SprintPoints = result.Laps.Where(x => x.Number == distance.Laps || !result.IsLapped).Sum(x => x.SprintPoints ?? 0);
    }

    /// <summary>
    /// Identity fields come from the old editor result and computed fields from the ranked entity.
    /// Each lap's clock id and name come from the selected lap with the same number, which exists
    /// because entity laps are drawn from those selections.
    /// </summary>
    private static EditorCanonicalResult Map(Result result, EditorCanonicalResult old, int? selectedSource, IReadOnlyList<EditorCanonicalLap> selectedLaps, string? usedClockName) => new()
    {
        ResultId = result.ResultId, CompetitorId = old.CompetitorId, Number = old.Number, RaceNumber = old.RaceNumber, Name = old.Name,
        Rank = result.Rank, Status = result.Status, Time = result.Time, TimeBehind = result.TimeBehind,
        SprintPoints = (result as MassStartResult)?.SprintPoints, UsedClockResultId = result.ClockResultId, SelectedClockResultId = selectedSource,
        UsedClockName = usedClockName, Fall = old.Fall, IsManualTime = old.IsManualTime, IsLapped = old.IsLapped,
        Laps = result.Laps.OrderBy(x => x.Number).Select(lap => new EditorCanonicalLap
        {
            LapId = lap.LapId, ResultId = result.ResultId, Number = lap.Number, ClockLapId = lap.ClockLapId, Time = lap.Time, PassageTime = lap.PassageTime,
            ClockId = selectedLaps.Single(x => x.Number == lap.Number).ClockId, ClockName = selectedLaps.Single(x => x.Number == lap.Number).ClockName, SprintPoints = lap.SprintPoints
        }).ToArray(),
    };
}
