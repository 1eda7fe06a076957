/*
 * Supplies rank-to-points tables for World Cup competitions, along with the rules for which rounds
 * and results score. GetTable picks a senior and a youth table per distance and shapes them by
 * division, adding podium bonuses for Division B. The sibling competitions passed in decide
 * whether a separate Division B table exists and where it starts. Tables map 1-based ranks to
 * points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;

namespace FenraTor.DAL.Support.WorldCupRules;

internal static class WorldCup202627Points
{
    private static readonly int[] TableA1 = { 60, 54, 48, 43, 40, 38, 36, 34, 32, 31, 30, 29, 28, 27, 26, 25, 24, 23, 22, 21 };
    private static readonly int[] TableA2 = { 90, 81, 72, 65, 60, 57, 54, 51, 48, 47, 45, 44, 42, 41, 39, 38, 36, 35, 33, 32 };
    private static readonly int[] TableA3 = { 108, 97, 86, 77, 72, 68, 65, 61, 58, 56, 54, 52, 50, 49, 47, 45, 43, 41, 40, 38, 37, 35, 33, 31, 29, 27, 25, 23, 21, 19, 17, 15, 13, 11, 9, 7, 5, 3, 2, 1 };
    private static readonly int[] TableB1 = Enumerable.Range(1, 20).Reverse().ToArray();
    private static readonly int[] TableB2 = { 37, 35, 33, 31, 29, 27, 25, 23, 21, 19, 17, 15, 13, 11, 10, 9, 8, 7, 6, 5, 4, 3, 2, 1 };
    private static readonly int[] TableB3 = { 43, 41, 39, 37, 35, 33, 31, 29, 27, 25, 23, 21, 19, 17, 15, 13, 12, 11, 10, 9, 8, 7, 6, 5, 4, 3, 2, 1 };
    private static readonly int[] TableB4 = { 32, 31, 30, 29, 28, 27, 26, 25, 24, 23, 22, 21, 20, 18, 16, 14, 13, 11, 9, 8 };
    private static readonly int[] TableB5 = { 33, 31, 29, 27, 25, 23, 21, 19, 17, 15, 14, 13, 11, 9, 7, 5, 4, 3, 2, 1 };

    /// <summary>
    /// A null DistanceNumber (a single round) or round 1 counts as the final round.
    /// </summary>
    internal static bool IsFinalRound(Competition competition) => competition.DistanceNumber is null || competition.DistanceNumber == 1;

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so Eliminated scores only in mass start, while Finished
    /// and DidNotFinish score in every distance.
    /// </summary>
    internal static bool IsEligible(Result result) => result.Status == ResultStatus.Finished || result.Status == ResultStatus.DidNotFinish ||
                                                     result.Competition.Distance.DistanceType == DistanceType.MassStart && result.Status == ResultStatus.Eliminated;

    /// <summary>
    /// The competitions list is read only for its Division A and Division B members.
    /// </summary>
    internal static Dictionary<int, int> GetTable(Competition competition, IList<Competition> competitions)
    {
        int[] senior;
        int[] youth;
        int seniorPoints;
        // A null Division is accepted and follows the Division A path below.
        if (competition.Division is not null && competition.Division != Divisions.Division_A && competition.Division != Divisions.Division_B)
        {
            throw new ArgumentOutOfRangeException(nameof(competition), "Senior World Cup requires Division A or B.");
        }

        if (competition.Distance.DistanceType == DistanceType.MassStart)
        {
            if (competition.Division == Divisions.Division_B)
            {
                // The Division B mass start table continues the A table by skipping as many
                // entries as Division A has results. With 24 A results, B rank 1 gets TableA3[24]
                // = 29 plus the 8 bonus, which is 37. At 40 or more results the skip leaves an
                // empty table.
                var seniorFieldSize = competitions
                    .Where(x => x.Division == Divisions.Division_A)
                    .ToList()
                    .Sum(x => x.Results.Count);
                // With no Division A results, Division B gets an empty table rather than the full
                // one.
                if (seniorFieldSize == 0)
                {
                    return ToTable(Array.Empty<int>());
                }

                return WithBonuses(ToTable(TableA3.Skip(seniorFieldSize)));
            }

            return ToTable(TableA3);
        }

        if (competition.Distance.DistanceType == DistanceType.TeamRelay)
        {
            // Relay keys keep their ranks: round 2 scores ranks 5 to 20, and every other round
            // scores ranks 1 to 4, so a rank outside that range has no entry.
            return ToTable(TableA1).Where(x => competition.DistanceNumber == 2 ? x.Key > 4 : x.Key <= 4).ToDictionary(x => x.Key, x => x.Value);
        }

        switch (competition.Distance.DistanceId)
        {
            case "TP_6LAPS":
            case "TP_8LAPS":
            case "TS_3LAPS":
                senior = TableA1;
                youth = TableB4;
                // seniorPoints is the number of senior ranks that score before the youth table
                // continues.
                seniorPoints = 8;
                break;
            case "ID_500":
                senior = TableA1;
                youth = TableB1;
                seniorPoints = 20;
                break;
            case "ID_1000":
            case "ID_1500":
                senior = TableA2;
                youth = TableB5;
                seniorPoints = 20;
                break;
            case "ID_3000":
                senior = TableA2;
                youth = TableB2;
                seniorPoints = 16;
                break;
            case "ID_5000":
                senior = TableA2;
                // At 5000 m, men score 16 senior ranks and then TableB2, while women score 12 and
                // then TableB3.
                youth = competition.Category == Categories.Men ? TableB2 : TableB3;
                seniorPoints = competition.Category == Categories.Men ? 16 : 12;
                break;
            case "ID_10000":
                senior = TableA2;
                youth = TableB3;
                seniorPoints = 12;
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(competition), "Unsupported World Cup distance.");
        }

        if (competition.Division == Divisions.Division_B)
        {
            return WithBonuses(ToTable(youth));
        }

        // Without a Division B competition, the youth table is appended after the senior span. For
        // 500 m, ranks 1 to 20 come from TableA1, and ranks 21 to 40 take TableB1's values 20 down
        // to 1.
        var result = ToTable(senior.Take(seniorPoints));
        if (!competitions.Any(x => x.Division == Divisions.Division_B))
        {
            foreach (var point in ToTable(youth))
            {
                result[seniorPoints + point.Key] = point.Value;
            }
        }

        return result;
    }

    /// <summary>
    /// Index 0 becomes rank 1.
    /// </summary>
    private static Dictionary<int, int> ToTable(IEnumerable<int> points) => points.Select((value, index) => new { Rank = index + 1, Value = value }).ToDictionary(x => x.Rank, x => x.Value);

    /// <summary>
    /// Adds 8, 5 and 3 to ranks 1 to 3 where they are present, changing and returning the same
    /// dictionary it was given.
    /// </summary>
    private static Dictionary<int, int> WithBonuses(Dictionary<int, int> table)
    {
        var bonuses = new[] { 8, 5, 3 };
        for (var rank = 1; rank <= 3; rank++)
        {
            if (table.ContainsKey(rank))
            {
                table[rank] += bonuses[rank - 1];
            }
        }

        return table;
    }
}
