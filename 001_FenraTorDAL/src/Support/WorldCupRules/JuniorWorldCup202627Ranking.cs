/*
 * Assigns total points and shared ranks to world cup standings. Each standing's scores are summed,
 * and only standings with a positive total are ranked. They are ordered by total, then wins, then
 * best and second-best score, then (for mass start cups) points per stage from the latest stage
 * back, then fastest finished time. In mass start cups, only finals count toward wins and time,
 * and a skater's fastest semifinal time can also count.
 */
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;

namespace FenraTor.DAL.Support.WorldCupRules;

internal static class JuniorWorldCup202627Ranking
{
    internal static void Calculate<TStanding>(
        WorldCup cup,
        IEnumerable<TStanding> standings,
        Func<TStanding, IEnumerable<Score>> getScores) where TStanding : WorldCupStanding
    {
        var massStart = cup.EventCategory.EventCategoryId == "WC_MS";
        // Orders the stages latest first by their last scheduled competition, with stage number
        // breaking ties. Stages without competitions use the default time and so sort last.
        var stages = cup.Stages.OrderByDescending(x => x.Competitions.Select(c => c.ScheduleTime).DefaultIfEmpty().Max()).ThenByDescending(x => x.Number).ToList();
        var rows = standings.Select(standing => (Standing: standing, Scores: getScores(standing).ToList())).ToList();
        // Only stages in which some standing scored points are searched for semifinal times.
        var valid = rows.SelectMany(x => x.Scores).Where(x => x.Points > 0).Select(x => x.Stage).ToHashSet();
        var semis = massStart ? SemifinalTimes(cup, valid) : [];
        var keys = new List<(TStanding Standing, RankKey Key)>();

        foreach (var (standing, scores) in rows)
        {
            standing.TotalPoints = scores.Sum(x => x.Points);
            // Cleared so that standings skipped below end up with no rank.
            standing.Rank = null;
            standing.Status ??= ResultStatus.Finished;
            if (standing.TotalPoints <= 0)
                continue;

            var countable = scores
                .Where(x => x.Points > 0
                    && x.Result.Status == ResultStatus.Finished
                    && (!massStart || JuniorWorldCup202627Points.IsFinal(x.Result.Competition)))
                .Select(x => x.Result)
                .ToList();
            // With no time, decimal.MaxValue puts the standing behind any standing that has a
            // time.
            var time = countable.Where(x => x.Time.HasValue).Select(x => x.Time!.Value).DefaultIfEmpty(decimal.MaxValue).Min();
            if (standing is WorldCupIndividualStanding skater && semis.TryGetValue(skater.SkaterId, out var semi))
                time = Math.Min(time, semi);
            // A positive total means there is at least one score, so points[0] exists. With a
            // single score, ElementAtOrDefault gives 0.
            var points = scores.Select(x => x.Points).OrderByDescending(x => x).ToArray();
            // Expects at most one score per stage, because ToDictionary throws on a duplicate
            // stage.
            var byStage = massStart ? scores.ToDictionary(x => x.Stage) : null;
            // Every standing uses the same stage list, so all Recent arrays have the same length,
            // which CompareTo's loop relies on.
            var recent = massStart ? stages.Select(x => byStage!.GetValueOrDefault(x)?.Points ?? 0).ToArray() : [];
            keys.Add((standing, new RankKey(
                standing.TotalPoints,
                countable.Count(x => x.Rank.GetValueOrDefault() == 1),
                points[0],
                points.ElementAtOrDefault(1),
                recent,
                time)));
        }

        keys.Sort((x, y) => x.Key.CompareTo(y.Key));
        // Equal keys share the earlier rank. For example, totals 100, 100 and 80 with identical
        // other fields give ranks 1, 1 and 3.
        for (var i = 0; i < keys.Count; i++)
            keys[i].Standing.Rank = i > 0 && keys[i - 1].Key.CompareTo(keys[i].Key) == 0 ? keys[i - 1].Standing.Rank : i + 1;
    }

    private static Dictionary<int, decimal> SemifinalTimes(WorldCup cup, IEnumerable<WorldCupStage> stages)
    {
        var semis = stages.SelectMany(x => x.Competitions).Where(x => JuniorWorldCup202627Points.IsSemifinal(x) && JuniorWorldCup202627Schedule.Matches(cup, x));
        // Keeps each skater's fastest finished semifinal time.
        return semis.SelectMany(x => x.Results.OfType<MassStartResult>()).Where(x => x.Status == ResultStatus.Finished && x.Time.HasValue)
            .GroupBy(JuniorWorldCup202627Points.SkaterId)
            .ToDictionary(x => x.Key, x => x.Min(r => r.Time!.Value));
    }

    internal record Score(WorldCupStage Stage, Result Result, int Points);

    private sealed record RankKey(
        int Total,
        int Wins,
        int Best,
        int NextBest,
        int[] Recent,
        decimal Time)
    {
        /// <summary>
        /// A negative result means this key ranks ahead. Higher values win on every field except
        /// Time, where the lower value wins.
        /// </summary>
        internal int CompareTo(RankKey other)
        {
            var cmp = other.Total.CompareTo(Total);
            if (cmp != 0) return cmp;
            cmp = other.Wins.CompareTo(Wins);
            if (cmp != 0) return cmp;
            cmp = other.Best.CompareTo(Best);
            if (cmp != 0) return cmp;
            cmp = other.NextBest.CompareTo(NextBest);
            if (cmp != 0) return cmp;
            for (var i = 0; i < Recent.Length; i++)
            {
                cmp = other.Recent[i].CompareTo(Recent[i]);
                if (cmp != 0) return cmp;
            }
            return Time.CompareTo(other.Time);
        }
    }
}
