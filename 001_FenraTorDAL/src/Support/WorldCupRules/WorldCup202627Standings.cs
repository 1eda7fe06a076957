/*
 * Ranks world cup standings by total points, then a chain of tie-breaks. Each standing's points
 * are first copied into private Entry and Score records through the caller's accessor delegates,
 * and the tie-break figures are derived from them. Rank and PrizeMoney are cleared on every
 * standing, and only standings with at least one point are sorted with Compare and ranked again.
 * Entries that Compare finds equal share the rank of the entry before them, and prize money, when
 * requested, is looked up by that rank in awards.
 */
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using System.Collections.Generic;
using System.Linq;

namespace FenraTor.DAL.Support.WorldCupRules
{
    internal static class WorldCup202627Standings
    {
        internal static void Calculate<TStanding, TPoint>(IEnumerable<TStanding> standings, System.Func<TStanding, ICollection<TPoint>> getPoints, System.Func<TPoint, WorldCupStage> getStage, System.Func<TPoint, Result> getResult, Dictionary<int, decimal> awards, bool assignPrizeMoney)
            where TStanding : WorldCupStanding
            where TPoint : WorldCupPoint
        {
            var entries = standings.Select(standing => new Entry
            {
                Standing = standing,
                Points = getPoints(standing).Select(point => new Score
                {
                    Points = point.Points,
                    StageNumber = getStage(point).Number,
                    Result = getResult(point),
                }).ToList(),
            }).ToList();
            // Highest stage number among all points of all standings, or 0 when there are none;
            // LastScore sums each entry's points from this stage only.
            var lastStage = entries.SelectMany(x => x.Points).Select(x => x.StageNumber).DefaultIfEmpty(0).Max();
            foreach (var entry in entries)
            {
                entry.Standing.TotalPoints = entry.Points.Sum(x => x.Points);
                entry.Standing.Rank = null;
                entry.Standing.PrizeMoney = null;
                entry.Standing.Status ??= ResultStatus.Finished;
                // A victory is a finished rank-1 result outside Division_B; mass start and team
                // relay results count only when WorldCup202627Points.IsFinalRound accepts the
                // competition.
                entry.Victories = entry.Points.Count(x => x.Result.Status == ResultStatus.Finished && x.Result.Rank == 1 && (x.Result.Competition.Division != Divisions.Division_B && ((x.Result.Competition.Distance.DistanceType != DistanceType.MassStart && x.Result.Competition.Distance.DistanceType != DistanceType.TeamRelay) || WorldCup202627Points.IsFinalRound(x.Result.Competition))));
                // Sorted high to low so that Compare can match best score against best score.
                entry.Scores = entry.Points.Select(x => x.Points).OrderByDescending(x => x).ToArray();
                entry.LastScore = entry.Points.Where(x => x.StageNumber == lastStage).Sum(x => x.Points);
                // Lowest finished time, leaving out results on distances ID_3000, ID_5000 and
                // ID_10000; null when no result qualifies.
                entry.BestTime = entry.Points.Select(x => x.Result).Where(x => x.Status == ResultStatus.Finished && x.Time != null && x.Competition.Distance.DistanceId != "ID_3000" && x.Competition.Distance.DistanceId != "ID_5000" && x.Competition.Distance.DistanceId != "ID_10000").Select(x => x.Time).DefaultIfEmpty(null).Min();
            }
            var validEntries = entries.Where(x => x.Points.Count > 0).ToList();
            validEntries.Sort(Compare);
            for (var index = 0; index < validEntries.Count; index++)
            {
                var standing = validEntries[index].Standing;
                // Equal entries share the earlier rank, so totals 100, 100, 90 give ranks 1, 1, 3,
                // and the tied standings receive the same prize.
                standing.Rank = index > 0 && Compare(validEntries[index - 1], validEntries[index]) == 0 ? validEntries[index - 1].Standing.Rank : index + 1;
                if (assignPrizeMoney && awards.TryGetValue(standing.Rank!.Value, out var prize))
                {
                    standing.PrizeMoney = prize;
                }
            }
        }

        private static int Compare(Entry first, Entry second)
        {
            // The arguments are swapped so that higher values sort first.
            var comparison = second.Standing.TotalPoints.CompareTo(first.Standing.TotalPoints);
            if (comparison != 0)
            {
                return comparison;
            }
            comparison = second.Victories.CompareTo(first.Victories);
            if (comparison != 0)
            {
                return comparison;
            }
            // Missing scores count as 0: [100, 80] against [100, 80, 5] is decided at the third
            // score, in favour of the longer list.
            for (var index = 0; index < Math.Max(first.Scores.Length, second.Scores.Length); index++)
            {
                comparison = second.Scores.ElementAtOrDefault(index).CompareTo(first.Scores.ElementAtOrDefault(index));
                if (comparison != 0)
                {
                    return comparison;
                }
            }
            comparison = second.LastScore.CompareTo(first.LastScore);
            if (comparison != 0)
            {
                return comparison;
            }
            // The lower best time ranks first; an entry without a time ranks after one with a
            // time, and two entries without times stay tied.
            return (first.BestTime, second.BestTime) switch
            {
                (null, null) => 0,
                (null, _) => 1,
                (_, null) => -1,
                var (x, y) => x!.Value.CompareTo(y!.Value),
            };
        }

        private sealed class Entry
        {
            internal WorldCupStanding Standing = null!;
            internal List<Score> Points = null!;
            internal int Victories;
            internal int[] Scores = null!;
            internal int LastScore;
            internal decimal? BestTime;
        }

        private sealed class Score
        {
            internal int Points;
            internal int StageNumber;
            internal Result Result = null!;
        }
    }
}
