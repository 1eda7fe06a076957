/*
 * Scores each competition of a world-cup stage and breaks ties in the individual standings.
 * CalculateStage loads the stage's competitions with their results, picks a place-to-points table
 * from division, final flag, distance and category, and passes each competition with that table to
 * CalculatePoints. SolveTie compares a tied standing with earlier standings that have the same
 * total, trying victories, then highest score, then best finished time. It copies the other
 * standing's rank only when all three leave the pair level. The tables and tie-break methods are
 * virtual, and later rule classes override them.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;

namespace FenraTor.DAL.Support.WorldCupRules
{
    public class WcIndividual201920 : WorldCupIndividualBase
    {
        protected override void CalculateStage(IDbContext dbContext, WorldCup worldCup, WorldCupStage stage)
        {
            // Include loads each competition's results in the same query, and ToList runs that
            // query before the loop starts. Competitions are scored in order of stored division
            // value, then distance number.
            foreach (var comp in dbContext.Set<Competition>().Include(x => x.Results)
                .Where(x => x.WorldCupStages.Any(y => y.WorldCupStageId == stage.WorldCupStageId))
                .OrderBy(x => x.DivisionDbValue).ThenBy(x => x.DistanceNumber).ToList())
            {
                // A missing division is scored like Division A. Example: a women's ID_5000 in
                // Division B gets TableB2, while any other category at that distance gets TableB3.
                // Any other division, or an unlisted Division B distance, throws
                // ArgumentOutOfRangeException out of CalculateStage, so the competitions after it
                // in the order are not scored.
                var pointsTable = comp.Division switch
                {
                    Divisions.Division_A or null => stage.IsFinal ? TableA2 : TableA1,
                    Divisions.Division_B => comp.Distance.DistanceId switch
                    {
                        "ID_500" or "ID_1000" or "ID_1500" or "MS_16LAPS" => TableB1,
                        "ID_3000" => TableB2,
                        "ID_5000" => comp.Category == Categories.Women ? TableB2 : TableB3,
                        "ID_10000" => TableB3,
                        _ => throw new ArgumentOutOfRangeException()
                    },
                    _ => throw new ArgumentOutOfRangeException()
                };

                // The tables are read through virtual properties, so a subclass's override of one
                // of them is the table that reaches CalculatePoints.
                CalculatePoints(worldCup, stage, comp, pointsTable);
            }
        }

        /// <summary>
        /// Walks back from otherIndex toward index 0 and stops at the first standing whose total
        /// differs. Example: with totals 100, 90, 90, 90, tieIndex 3 and otherIndex 2, it compares
        /// index 3 with 2, then with 1, and stops at 0. A pair settled by a tie-break does not end
        /// the walk.
        /// </summary>
        protected override void SolveTie(List<WorldCupIndividualStanding> standings, int tieIndex, int otherIndex)
        {
            while (otherIndex >= 0)
            {
                var tieStanding = standings[tieIndex];
                var otherStanding = standings[otherIndex];

                if (tieStanding.TotalPoints != otherStanding.TotalPoints)
                    break;
                // The tie-breaks short-circuit: each later one runs only if every earlier one
                // returned false. A true result means PromoteTie or DemoteTie has already run for
                // this pair.
                if (!CanSolveTieOnVictories(tieStanding, otherStanding)
                    && !CanSolveTieOnHighestPoints(tieStanding, otherStanding)
                    && !CanSolveTieOnBestTime(tieStanding, otherStanding))
                    tieStanding.Rank = otherStanding.Rank;

                otherIndex--;
            }
        }

        /// <summary>
        /// A victory is an entry worth the first-place value of its stage's table: TableA1's 60, or
        /// TableA2's 120 at a final. Division B wins are worth less and are never counted.
        /// </summary>
        protected virtual bool CanSolveTieOnVictories(WorldCupIndividualStanding tieStanding, WorldCupIndividualStanding otherStanding)
        {
            // The stage decides the value, so 11th at a final, also worth 60, is no victory.
            var tieVictories = tieStanding.Points.Count(x => x.Points == (x.Stage.IsFinal ? TableA2[1] : TableA1[1]));
            var otherVictories = otherStanding.Points.Count(x => x.Points == (x.Stage.IsFinal ? TableA2[1] : TableA1[1]));

            // More victories promote the tied standing and fewer demote it. An equal count returns
            // false so the next tie-break is tried.
            if (tieVictories > otherVictories)
            {
                PromoteTie(tieStanding, otherStanding);
                return true;
            }

            if (tieVictories < otherVictories)
            {
                DemoteTie(tieStanding, otherStanding);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Compares only each standing's single best points entry. Max throws on a standing with no
        /// entries, so both standings need at least one.
        /// </summary>
        protected virtual bool CanSolveTieOnHighestPoints(WorldCupIndividualStanding tieStanding, WorldCupIndividualStanding otherStanding)
        {
            var tieMax = tieStanding.Points.Max(x => x.Points);
            var otherMax = otherStanding.Points.Max(x => x.Points);

            if (tieMax > otherMax)
            {
                PromoteTie(tieStanding, otherStanding);
                return true;
            }

            if (tieMax < otherMax)
            {
                DemoteTie(tieStanding, otherStanding);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Only finished results count. The smaller best time wins, and equal times leave the pair
        /// level, so SolveTie gives the tied standing the other's rank.
        /// </summary>
        protected virtual bool CanSolveTieOnBestTime(WorldCupIndividualStanding tieStanding, WorldCupIndividualStanding otherStanding)
        {
            var tieBestTime = tieStanding.Points
                .Where(x => x.Result.Status == ResultStatus.Finished)
                .Select(x => x.Result.Time)
                .Min();

            var otherBestTime = otherStanding.Points
                .Where(x => x.Result.Status == ResultStatus.Finished)
                .Select(x => x.Result.Time)
                .Min();

            if (tieBestTime < otherBestTime)
            {
                PromoteTie(tieStanding, otherStanding);
                return true;
            }

            if (tieBestTime > otherBestTime)
            {
                DemoteTie(tieStanding, otherStanding);
                return true;
            }

            return false;
        }

        public override string ToString()
        {
            return "WorldCup Rule 2019/2020";
        }

        /// <summary>
        /// Division A points for places 1 to 40 at stages that are not finals. The entries are
        /// listed interleaved, but a lookup by place ignores their order.
        /// </summary>
        public virtual Dictionary<int, int> TableA1 { get; } = new()
        {
            {1, 60},
            {21, 20},
            {2, 54},
            {22, 19},
            {3, 48},
            {23, 18},
            {4, 43},
            {24, 17},
            {5, 40},
            {25, 16},
            {6, 38},
            {26, 15},
            {7, 36},
            {27, 14},
            {8, 34},
            {28, 13},
            {9, 32},
            {29, 12},
            {10, 31},
            {30, 11},
            {11, 30},
            {31, 10},
            {12, 29},
            {32, 9},
            {13, 28},
            {33, 8},
            {14, 27},
            {34, 7},
            {15, 26},
            {35, 6},
            {16, 25},
            {36, 5},
            {17, 24},
            {37, 4},
            {18, 23},
            {38, 3},
            {19, 22},
            {39, 2},
            {20, 21},
            {40, 1}
        };

        /// <summary>
        /// Division A points at a final, places 1 to 24. Each value is double the TableA1 value for
        /// the same place, for example 96 against 48 for 3rd.
        /// </summary>
        public virtual Dictionary<int, int> TableA2 { get; } = new()
        {
            {1, 120},
            {2, 108},
            {3, 96},
            {4, 86},
            {5, 80},
            {6, 76},
            {7, 72},
            {8, 68},
            {9, 64},
            {10, 62},
            {11, 60},
            {12, 58},
            {13, 56},
            {14, 54},
            {15, 52},
            {16, 50},
            {17, 48},
            {18, 46},
            {19, 44},
            {20, 42},
            {21, 40},
            {22, 38},
            {23, 36},
            {24, 34}
        };

        /// <summary>
        /// Division B points for ID_500, ID_1000, ID_1500 and MS_16LAPS, places 1 to 20.
        /// </summary>
        public virtual Dictionary<int, int> TableB1 { get; } = new()
        {
            {1, 30},
            {2, 24},
            {3, 21},
            {4, 17},
            {5, 16},
            {6, 15},
            {7, 14},
            {8, 13},
            {9, 12},
            {10, 11},
            {11, 10},
            {12, 9},
            {13, 8},
            {14, 7},
            {15, 6},
            {16, 5},
            {17, 4},
            {18, 3},
            {19, 2},
            {20, 1}
        };

        /// <summary>
        /// Division B points for ID_3000 and the women's ID_5000, places 1 to 24.
        /// </summary>
        public virtual Dictionary<int, int> TableB2 { get; } = new()
        {
            {1, 34},
            {2, 28},
            {3, 25},
            {4, 21},
            {5, 20},
            {6, 19},
            {7, 18},
            {8, 17},
            {9, 16},
            {10, 15},
            {11, 14},
            {12, 13},
            {13, 12},
            {14, 11},
            {15, 10},
            {16, 9},
            {17, 8},
            {18, 7},
            {19, 6},
            {20, 5},
            {21, 4},
            {22, 3},
            {23, 2},
            {24, 1},
        };

        /// <summary>
        /// Division B points for ID_10000 and for ID_5000 outside the women's category, places 1 to
        /// 28.
        /// </summary>
        public virtual Dictionary<int, int> TableB3 { get; } = new()
        {
            {1, 38},
            {2, 32},
            {3, 29},
            {4, 25},
            {5, 24},
            {6, 23},
            {7, 22},
            {8, 21},
            {9, 20},
            {10, 19},
            {11, 18},
            {12, 17},
            {13, 16},
            {14, 15},
            {15, 14},
            {16, 13},
            {17, 12},
            {18, 11},
            {19, 10},
            {20, 9},
            {21, 8},
            {22, 7},
            {23, 6},
            {24, 5},
            {25, 4},
            {26, 3},
            {27, 2},
            {28, 1},
        };

        /// <summary>
        /// Prize amounts for places 1 to 10, overriding the base class's table.
        /// </summary>
        public override Dictionary<int, decimal> PrizeMoneyTable { get; } = new()
        {
            { 1, 15000m },
            { 2, 10000m },
            { 3, 7000m },
            { 4, 5000m },
            { 5, 4000m },
            { 6, 3500m },
            { 7, 3000m },
            { 8, 2500m },
            { 9, 2000m },
            { 10, 1500m },
        };
    }
}
