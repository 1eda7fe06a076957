/*
 * Replays the elimination plan against stored results to record which skaters went out in each
 * round. Apply walks the rounds in sequence order and carries a set of eliminated result ids
 * forward from round to round. IsExceptionalAt drops skaters whose status removes them before a
 * round's lap. The walk stops at the first round where a remaining skater has no passage on its
 * elimination lap.
 */
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.Port.Concrete.Protocols.Scg;

namespace FenraTor.Infrastructure.Services.RaceSnapshots;

/// <summary>
/// Derives SCG's canonical elimination sequence directly from the persisted
/// plan, the stored exceptional statuses and the stored total passage times.
/// It intentionally does not know about the live GUI view-model collections.
/// </summary>
internal static class CanonicalEliminationRounds
{
    public static void Apply(
        CompetitionEliminationConfiguration configuration,
        IReadOnlyList<MassStartResult> results,
        RaceSnapshotPayload payload)
    {
        var eliminated = new HashSet<int>();
        var completed = new List<RaceSnapshotRound>();
        var previousCount = 0;
        var rounds = configuration.Rounds.OrderBy(r => r.Sequence).ToArray();
        payload.Schedule = rounds.Select(r => new RaceSnapshotScheduledRound
        {
            Sequence = r.Sequence,
            Lap = r.EliminationLap,
            Count = r.PlannedEliminationCount
        }).ToArray();

        foreach (var round in rounds)
        {
            // This is the running total of planned eliminations, so StartingSkaterCount minus it
            // is the field size that should survive this round.
            previousCount += round.PlannedEliminationCount;
            var remaining = results
                .Where(r => !eliminated.Contains(r.ResultId) && !IsExceptionalAt(r, round.EliminationLap))
                .ToArray();
            // Only the excess over that target goes out. For example, with 20 starters and 2 per
            // round, round 1's target is 18, so if 19 remain after one disqualification only 1
            // goes out.
            var plannedCount = Math.Max(0, remaining.Length - (configuration.StartingSkaterCount - previousCount));
            var missing = remaining.Where(r => !r.Laps.Any(l => l.Number == round.EliminationLap)).ToArray();
            // A missing passage leaves this round unresolved, and the rounds already processed
            // stay in CompletedRounds.
            if (missing.Length > 0)
            {
                payload.NextRoundSequence = round.Sequence;
                payload.NextRoundLap = round.EliminationLap;
                payload.NextRoundCount = plannedCount;
                payload.UnresolvedRoundSequence = round.Sequence;
                payload.MissingCnrs = missing.Select(r => r.Competitor.CNR).OrderBy(c => c).ToArray();
                break;
            }

            // Orders by largest passage time first, with ties broken by ResultId. Single throws if
            // a skater has the same lap number twice.
            var race = remaining.OrderByDescending(r => r.Laps.Single(l => l.Number == round.EliminationLap).PassageTime)
                .ThenBy(r => r.ResultId).ToArray();
            var eliminatedInRound = Array.Empty<MassStartResult>();
            if (plannedCount > 0 && race.Length > 0)
            {
                var cutoff = race[Math.Min(plannedCount, race.Length) - 1].Laps
                    .Single(l => l.Number == round.EliminationLap).PassageTime;
                // Everyone at or above the cutoff time goes out, so ties can exceed plannedCount.
                // With planned 2 and times 100, 99 and 99, all three are eliminated.
                eliminatedInRound = race.Where(r => r.Laps.Single(l => l.Number == round.EliminationLap).PassageTime >= cutoff).ToArray();
            }
            foreach (var skater in eliminatedInRound) eliminated.Add(skater.ResultId);
            completed.Add(new RaceSnapshotRound
            {
                Sequence = round.Sequence,
                Lap = round.EliminationLap,
                EliminatedCnrs = eliminatedInRound.Select(r => r.Competitor.CNR).OrderBy(c => c).ToArray()
            });
        }
        payload.CompletedRounds = completed.ToArray();
    }

    private static bool IsExceptionalAt(MassStartResult result, int lap)
    {
        // A null status or the enum's zero value never removes a skater.
        if (result.Status.GetValueOrDefault() == default)
            return false;
        if (result.Status is ResultStatus.Disqualified or ResultStatus.Withdrawn)
            return true;
        if (result.Status == ResultStatus.DidNotFinish && result.ClockResultId is null)
            return false;

        // The nullable cast makes Max return null instead of throwing when there are no laps. Any
        // other status then removes the skater from rounds at or after their last recorded lap.
        var lastLap = result.Laps.Max(l => (decimal?)l.Number);
        return lastLap is null || lastLap <= lap;
    }
}
