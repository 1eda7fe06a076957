/*
 * Turns race results into World Cup points, using a rank-to-points table for individual distances,
 * mass starts and team races, and returns result/points pairs. Individual distances keep one
 * result per skater. Team races let only the first team of each nation score, and later teams take
 * the places that the skipped teams leave open. Mass starts add semifinal podium bonuses to
 * final-rank points, then rank skaters who raced only in a semifinal after the last final rank.
 * Mass-start awards are keyed by skater, so a later award replaces an earlier one.
 */
using System.Collections.Generic;
using System.Linq;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;

namespace FenraTor.DAL.Support.WorldCupRules;

internal static class JuniorWorldCup202627Points
{
    /// <summary>
    /// A null rank is looked up as 0, and a rank missing from the table earns 0.
    /// </summary>
    private static int PointsFor(int? rank) => WcJuniorIndividual202223.JuniorPointsByRank.GetValueOrDefault(rank ?? 0);

    internal static bool IsSemifinal(Competition competition) => competition.DistanceNumber == 2;
    /// <summary>
    /// A race with no distance number counts as a final.
    /// </summary>
    internal static bool IsFinal(Competition competition) => competition.DistanceNumber is null or 1;

    internal static IEnumerable<(Result Result, int Points)> IndividualAwards(List<Competition> races, bool massStart)
    {
        if (massStart) return MassStartAwards(races);
        // A skater with several finished or DNF results keeps the one with the lowest Status enum
        // value, then the lowest ResultId.
        return races.SelectMany(x => x.Results.OfType<IndividualResult>()).Where(x => x.Status is ResultStatus.Finished or ResultStatus.DidNotFinish).
            GroupBy(SkaterId).Select(x => x.OrderBy(r => r.Status).ThenBy(r => r.ResultId).First()).
            Select(x => ((Result)x, PointsFor(x.Rank)));
    }

    internal static IEnumerable<(TeamResult Result, int Points)> TeamAwards(IEnumerable<Competition> races)
    {
        // Relay semifinals are skipped, and the nation set starts empty for each race.
        foreach (var race in races.Where(x => x.Distance.DistanceType != DistanceType.TeamRelay || !IsSemifinal(x)))
        {
            HashSet<string> nations = new(StringComparer.Ordinal);
            int offset = 0;
            var classified = race.Results.OfType<TeamResult>().Where(x => x.Status == ResultStatus.Finished && x.Rank is not null).
                OrderBy(x => x.Rank).ThenBy(x => x.ResultId).GroupBy(x => x.Rank);
            foreach (var group in classified)
            {
                // Points use the rank minus the teams skipped so far, e.g. NED 1, NED 2, JPN 3
                // gives JPN the points for rank 2; tied teams share the points computed before the
                // offset grows.
                int points = PointsFor(group.Key - offset);
                foreach (var result in group)
                    if (nations.Add(((TeamCompetitor)result.Competitor).Country.Code)) yield return (result, points);
                    else offset++;
            }
            // Teams that did not finish or have no rank score 0, and only if their nation has not
            // already scored; teams with a null status are left out.
            foreach (var result in race.Results.OfType<TeamResult>().Where(x => x.Status is not null && (x.Status != ResultStatus.Finished || x.Rank is null)).
                OrderBy(x => x.Status).ThenBy(x => x.ResultId))
                if (nations.Add(((TeamCompetitor)result.Competitor).Country.Code)) yield return (result, 0);
        }
    }

    private static IEnumerable<(Result Result, int Points)> MassStartAwards(List<Competition> races)
    {
        List<Competition> semifinalRaces = [.. races.Where(IsSemifinal)];
        var massStartResults = semifinalRaces.SelectMany(x => x.Results.OfType<MassStartResult>()).Where(x => x.Rank is not null && IsClassified(x)).ToList();
        // Keeps each skater's best bonus, and a zero bonus never creates an entry.
        Dictionary<int, (Result Result, int Points)> bonuses = new();
        foreach (var result in massStartResults)
        {
            var winnerBonus = result.Rank switch
            {
                1 => 8,
                2 => 5,
                3 => 3,
                _ => 0
            };
            int skaterId = SkaterId(result);
            if (winnerBonus > bonuses.GetValueOrDefault(skaterId).Points)
                bonuses[skaterId] = (result, winnerBonus);
        }
        Dictionary<int, (Result Result, int Points)> awards = new(bonuses);
        // Replaces any earlier award for the skater with the rank points plus the skater's
        // semifinal bonus.
        void Award(Result result, int? rank)
        {
            int skaterId = SkaterId(result);
            awards[skaterId] = (result, PointsFor(rank) + bonuses.GetValueOrDefault(skaterId).Points);
        }
        var finalRaces = races.Where(IsFinal);
        var finalResults = finalRaces.SelectMany(x => x.Results.OfType<MassStartResult>()).OrderBy(x => x.ResultId).ToList();
        // Disqualified or withdrawn finalists are handled separately only when semifinals were
        // held.
        var excluded = finalResults.Where(x => semifinalRaces.Count > 0 && x.Status is ResultStatus.Disqualified or ResultStatus.Withdrawn).ToList();
        var finalistCandidates = finalResults.Where(IsClassified).Concat(excluded.Where(x => x.Rank is not null)).ToList();
        int topRank = finalistCandidates.Select(x => x.Rank ?? 0).DefaultIfEmpty().Max();
        foreach (var result in finalistCandidates) Award(result, result.Rank);
        if (topRank <= 0) return awards.Values;
        // Extra ranks are handed out only once every final result has a status.
        if (finalResults.All(x => x.Status is not null))
        {
            // With topRank 10 and two unranked excluded finalists, both get rank 11 and the next
            // place is 13.
            int additional = topRank + 1;
            var finalists = excluded.Where(x => x.Rank is null).ToList();
            foreach (var result in finalists) Award(result, additional);
            additional += finalists.Count;
            HashSet<int> finalistIds = [.. finalResults.Select(SkaterId)];
            // Semifinal-only skaters are ranked by their best semifinal result, and equal keys
            // share one rank.
            foreach (var group in massStartResults.Where(x => !finalistIds.Contains(SkaterId(x))).GroupBy(SkaterId).Select(x => x.OrderBy(SemifinalOrder).First()).
                GroupBy(SemifinalOrder).OrderBy(x => x.Key))
            {
                foreach (var result in group) Award(result, additional);
                additional += group.Count();
            }
        }
        return awards.Values;
    }

    private static bool IsClassified(MassStartResult result) => result.Status is ResultStatus.Finished or ResultStatus.DidNotFinish or ResultStatus.Eliminated;

    private static (int SprintPoints, decimal SemifinalTime, decimal HigherLap, decimal HigherLapTime, int Rank) SemifinalOrder(MassStartResult result)
    {
        // Negated so that more sprint points sort first, with null treated as 0.
        int sprintPointsRank = -result.SprintPoints ?? 0;
        if (result.Status == ResultStatus.Finished && result.Time is not null) return (sprintPointsRank, result.Time.Value, 0, -1, 0);
        var highest = result.Laps.OrderByDescending(x => x.Number).FirstOrDefault();
        // Non-finishers come after finishers and are ordered by the most laps done, then the
        // earlier passage time; the rank is used only when no laps exist.
        return (sprintPointsRank, decimal.MaxValue, -(highest?.Number ?? 0), highest?.PassageTime ?? -1, highest is null ? result.Rank ?? 0 : 0);
    }

    internal static int SkaterId(Result result) => ((IndividualCompetitor)result.Competitor).SkaterId;
}
