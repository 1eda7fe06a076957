/*
 * Copies a computed result projection onto tracked result entities. For each projected result it
 * finds the matching loaded result, overwrites its time, status, rank and clock link, then
 * reconciles its laps by lap number. Mass-start results also get sprint points and, on the
 * elimination distance, a selected clock source. Every referenced clock id must be among the
 * loaded clock results, and changes are only staged on the context, never saved here.
 */
namespace FenraTor.RaceController.Services.Results;

using FenraTor.DAL;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure.ResultEditing;

public sealed class ResultProjectionInput
{
    /// <summary>
    /// Declared non-null but defaults to null, so callers must set it.
    /// </summary>
    public ResultCalculationContext Context { get; init; } = null!;
    public IReadOnlyList<EditorCanonicalResult> Results { get; init; } = [];
    public IReadOnlyList<EditorClockResult> ClockResults { get; init; } = [];
}

internal sealed class ResultProjectionWriter
{
    public void Apply(IDbContext db, LoadedResultEvidence evidence, ResultProjection projection)
    {
        // ToDictionary throws on duplicate clock ids, and the later indexer lookups throw if a
        // projected clock id is absent.
        var clocks = evidence.ClockResults.ToDictionary(x => x.ClockResultId);
        foreach (var projected in projection.Results)
        {
            // Single throws unless exactly one loaded result carries the projected id.
            var r = evidence.Results.Single(x => x.ResultId == projected.ResultId);
            r.Time = projected.Time;
            r.Status = projected.Status;
            r.Rank = projected.Rank;
            r.TimeBehind = projected.TimeBehind;
            r.ClockResultId = projected.UsedClockResultId;
            r.UsedClockResult = projected.UsedClockResultId.HasValue
                ? clocks[projected.UsedClockResultId.Value]
                : null;

            // Stored laps whose number is absent from the projection are deleted; stored laps 1–4
            // against projected laps 1–3 removes lap 4.
            var retained = projected.Laps.Select(x => x.Number).ToHashSet();
            // ToList takes a snapshot so r.Laps can be modified while looping.
            foreach (var remove in r.Laps.Where(x => !retained.Contains(x.Number)).ToList())
            {
                db.Set<Lap>().Remove(remove);
                r.Laps.Remove(remove);
            }

            foreach (var projectedLap in projected.Laps)
            {
                // Laps are matched by number; a missing lap is created and registered before its
                // fields are set.
                var lap = r.Laps.SingleOrDefault(x => x.Number == projectedLap.Number);
                if (lap is null)
                {
                    lap = new Lap { Result = r, ResultId = r.ResultId, Number = projectedLap.Number };
                    r.Laps.Add(lap);
                    db.Set<Lap>().Add(lap);
                }

                lap.ClockLapId = projectedLap.ClockLapId;
                lap.PassageTime = projectedLap.PassageTime;
                lap.Time = projectedLap.Time;
                lap.SprintPoints = projectedLap.SprintPoints;
            }

            if (r is MassStartResult ms)
            {
                ms.SprintPoints = projected.SprintPoints;
                if (evidence.Competition.Distance.DistanceId == "MS_ELIM")
                {
                    var selection = ms.EliminationSourceSelection;
                    // The selection row is created only the first time it is needed.
                    if (selection is null)
                    {
                        selection = new EliminationResultSourceSelection
                        {
                            ResultId = ms.ResultId,
                            Result = ms
                        };
                        ms.EliminationSourceSelection = selection;
                        db.Set<EliminationResultSourceSelection>().Add(selection);
                    }
                    selection.SelectedClockResultId = projected.SelectedClockResultId;
                    selection.SelectedClockResult = projected.SelectedClockResultId.HasValue
                        ? clocks[projected.SelectedClockResultId.Value]
                        : null;
                }
            }
        }
    }
}
