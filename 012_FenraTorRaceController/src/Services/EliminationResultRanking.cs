using System;
using System.Collections.Generic;
using System.Linq;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;

namespace FenraTor.RaceController.Services
{
    /// <summary>
    /// Calculates rankings for an elimination race.
    ///
    /// Skaters who reached the finish line are ranked first according to their finish time.
    /// Skaters without a status are still in contention and occupy the places after them.
    /// Eliminated skaters (DidNotFinish or Eliminated) follow: the highest terminal lap is better,
    /// then the lower elapsed time at that lap, then the lower elapsed time at the previous lap.
    /// If eliminated skaters tie with DidNotFinish skaters at the same terminal lap and time while
    /// those DidNotFinish skaters differ at the previous lap, the eliminated skaters stay unranked;
    /// otherwise the previous lap is ignored for that tie. All remaining statuses are ranked
    /// last, ordered by status.
    ///
    /// Exactly tied ranking values receive the same rank, while the next rank follows the
    /// ordered list position rather than averaging ranks.
    /// </summary>
    public static class EliminationResultRanking
    {
        /// <summary>
        /// Clears the gaps and recalculates the ranks of the elimination result.
        /// </summary>
        public static void Rank(IList<MassStartResult> results)
        {
            if (results == null)
                throw new ArgumentNullException(nameof(results));

            // Every result is cleared first, so statuses that end up unranked (in contention or
            // DidNotStart) never keep a stale rank or gap.
            foreach (MassStartResult result in results)
            {
                result.Rank = null;
                result.TimeBehind = null;
            }

            // Skaters without a status get no rank, but their number is reserved after the
            // finishers; for example, 3 finishers and 4 in contention give the first eliminated
            // skater rank 8.
            int inContentionCount = results.Count(x => !x.Status.HasValue);

            // DidNotStart results and results with no status are excluded from ranking and keep
            // Rank null.
            var ranked = results
                .Where(x => x.Status.HasValue && x.Status != ResultStatus.DidNotStart)
                .Select(x => new RankedResult(x))
                .ToList();

        // Eliminated skaters are grouped by terminal lap and time; a group is only adjusted when
        // it contains an Eliminated skater.
        foreach (var tieGroup in ranked
            .Where(x => x.Group == RankingGroup.Disqualified)
            .GroupBy(x => new { x.TerminalLap, x.RankingTime }))
        {
            if (!tieGroup.Any(x => x.Result.Status
                == ResultStatus.Eliminated))
                continue;

            int distinctPreviousSplits = tieGroup
                .Where(x => x.Result.Status
                    == ResultStatus.DidNotFinish)
                .Select(x => x.PreviousSplit)
                .Distinct()
                .Count();

            // If DidNotFinish skaters in the group differ at the previous lap, the Eliminated skaters
            // cannot be placed among them and are marked to stay unranked.
            if (distinctPreviousSplits > 1)
            {
                foreach (RankedResult result in tieGroup
                    .Where(x => x.Result.Status
                        == ResultStatus.Eliminated))
                    result.UnresolvedMixedTie = true;
            }
            else
            {
                // Otherwise, the previous lap is cleared for the whole group so that it ties on
                // terminal lap and time alone.
                foreach (RankedResult result in tieGroup)
                    result.PreviousSplit = null;
            }
        }

            // Missing terminal laps and times sort after present ones, and ResultId is the final
            // key so that equal results always come out in the same order.
            var ordered = ranked
                .OrderBy(x => x.Group)
                .ThenBy(x => x.Group == RankingGroup.Ineligible
                    ? x.Result.Status
                    : default(ResultStatus?))
                .ThenBy(x => x.Group == RankingGroup.Disqualified && !x.TerminalLap.HasValue)
                .ThenByDescending(x => x.Group == RankingGroup.Disqualified ? x.TerminalLap : null)
                .ThenBy(x => !x.RankingTime.HasValue)
                .ThenBy(x => x.RankingTime)
                .ThenBy(x => !x.PreviousSplit.HasValue)
                .ThenBy(x => x.PreviousSplit)
                .ThenBy(x => x.UnresolvedMixedTie)
                .ThenBy(x => x.Result.ResultId)
                .ToList();

            RankedResult previous = null;

            // The rank comes from the list position, so after a tie the next rank skips; for
            // example, two skaters tied at 2 are followed by 4.
            for (int index = 0; index < ordered.Count; index++)
            {
                RankedResult current = ordered[index];

                // Unresolved skaters keep a null rank and do not become the previous entry, so the
                // tie comparison skips over them.
                if (current.UnresolvedMixedTie)
                    continue;

                if (previous == null || !IsTied(previous, current))
                    current.Result.Rank = (current.Group == RankingGroup.Finished
                        ? 0
                        : inContentionCount) + index + 1;
                else
                    current.Result.Rank = previous.Result.Rank;

                previous = current;
            }
        }

        private static bool IsTied(RankedResult first, RankedResult second)
        {
            // Ineligible results tie only with the same status and eliminated results only with
            // the same terminal lap; both times must also be equal, with null counting as equal to
            // null.
            return first.Group == second.Group
                && (first.Group != RankingGroup.Ineligible
                    || first.Result.Status == second.Result.Status)
                && (first.Group != RankingGroup.Disqualified
                    || first.TerminalLap == second.TerminalLap)
                && first.RankingTime == second.RankingTime
                && first.PreviousSplit == second.PreviousSplit;
        }

        private sealed class RankedResult
        {
            public RankedResult(MassStartResult result)
            {
                Result = result;
                Group = result.Status == ResultStatus.Finished
                    ? RankingGroup.Finished
                    : result.Status == ResultStatus.Eliminated
                    || result.Status == ResultStatus.DidNotFinish
                    ? RankingGroup.Disqualified
                    : RankingGroup.Ineligible;

                if (Group == RankingGroup.Finished)
                {
                    RankingTime = result.Time;
                    return;
                }

                if (Group != RankingGroup.Disqualified)
                    return;

                // The terminal lap is the highest lap number recorded; a skater with no laps has
                // null lap and time and sorts after those with laps.
                Lap terminal = result.Laps
                    .OrderByDescending(x => x.Number)
                    .FirstOrDefault();

                TerminalLap = terminal?.Number;
                RankingTime = terminal?.PassageTime;

                // Only DidNotFinish skaters get a previous split; Eliminated skaters keep null here.
                if (result.Status != ResultStatus.DidNotFinish || terminal == null)
                    return;

                PreviousSplit = result.Laps
                    .Where(x => x.Number < terminal.Number)
                    .OrderByDescending(x => x.Number)
                    .Select(x => (decimal?)x.PassageTime)
                    .FirstOrDefault();
            }

            public MassStartResult Result { get; }

            public RankingGroup Group { get; }

            public decimal? TerminalLap { get; }

            public decimal? RankingTime { get; }

            public decimal? PreviousSplit { get; set; }

            public bool UnresolvedMixedTie { get; set; }
        }

        private enum RankingGroup
        {
            Finished,
            Disqualified,
            Ineligible
        }
    }
}
