/*
 * Awards World Cup points for the 2018/2019 season and ranks skaters who finish level on total
 * points. CalculateStage loads each competition of a stage with its results and picks a
 * rank-to-points table from the division and the final flag. For Division B it uses the distance
 * and, for 5000, the category, then passes the table to the inherited CalculatePoints. SolveTie
 * compares a tied standing with its neighbours on the same total by number of wins, then best
 * single score, then fastest finished time. When all three are equal, the tied standing takes the
 * neighbour's rank.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;

namespace FenraTor.DAL.Support.WorldCupRules
{
    public class WcIndividual201819 : WorldCupIndividualBase
    {
        /// <summary>
        /// Regular-stage Division A table with 40 places: 60, 54, 48, 43 and 40 for the top five.
        /// It then drops two points a place to 32 for 9th, and one point a place down to 1 for
        /// 40th. Keys are written in pairs of rank n and n+20, which does not affect lookups.
        /// </summary>
        public Dictionary<int, int> TableA1 { get; } = new Dictionary<int, int>
        {
            {1, 60}, {21, 20}, {2, 54}, {22, 19}, {3, 48}, {23, 18}, {4, 43}, {24, 17}, {5, 40},
            {25, 16}, {6, 38}, {26, 15}, {7, 36}, {27, 14}, {8, 34}, {28, 13}, {9, 32}, {29, 12},
            {10, 31}, {30, 11}, {11, 30}, {31, 10}, {12, 29}, {32, 9}, {13, 28}, {33, 8}, {14, 27},
            {34, 7}, {15, 26}, {35, 6}, {16, 25}, {36, 5}, {17, 24}, {37, 4}, {18, 23}, {38, 3},
            {19, 22}, {39, 2}, {20, 21}, {40, 1}
        };

        /// <summary>
        /// Final-stage Division A table: 24 places, from 120 for first down to 34 for 24th.
        /// </summary>
        public Dictionary<int, int> TableA2 { get; } = new Dictionary<int, int>
        {
            {1, 120}, {2, 108}, {3, 96}, {4, 86}, {5, 80}, {6, 76}, {7, 72}, {8, 68}, {9, 64}, {10, 62},
            {11, 60}, {12, 58}, {13, 56}, {14, 54}, {15, 52}, {16, 50}, {17, 48}, {18, 46}, {19, 44},
            {20, 42}, {21, 40}, {22, 38}, {23, 36}, {24, 34}
        };

        /// <summary>
        /// Division B table for 500, 1000 and 1500: 20 places, 35 for first.
        /// </summary>
        public Dictionary<int, int> TableB1 { get; } = new Dictionary<int, int>
        {
            {1, 35}, {2, 29}, {3, 23}, {4, 17}, {5, 16}, {6, 15}, {7, 14}, {8, 13}, {9, 12}, {10, 11},
            {11, 10}, {12, 9}, {13, 8}, {14, 7}, {15, 6}, {16, 5}, {17, 4}, {18, 3}, {19, 2}, {20, 1}
        };

        /// <summary>
        /// Division B table for 3000 and the women's 5000: 24 places, 39 for first.
        /// </summary>
        public Dictionary<int, int> TableB2 { get; } = new Dictionary<int, int>
        {
            {1, 39}, {2, 33}, {3, 27}, {4, 21}, {5, 20}, {6, 19}, {7, 18}, {8, 17}, {9, 16}, {10, 15},
            {11, 14}, {12, 13}, {13, 12}, {14, 11}, {15, 10}, {16, 9}, {17, 8}, {18, 7}, {19, 6},
            {20, 5}, {21, 4}, {22, 3}, {23, 2}, {24, 1}
        };

        /// <summary>
        /// Division B table for 10000 and for the 5000 of any category other than women: 28 places,
        /// 43 for first.
        /// </summary>
        public Dictionary<int, int> TableB3 { get; } = new Dictionary<int, int>
        {
            {1, 43}, {2, 37}, {3, 31}, {4, 25}, {5, 24}, {6, 23}, {7, 22}, {8, 21}, {9, 20}, {10, 19},
            {11, 18}, {12, 17}, {13, 16}, {14, 15}, {15, 14}, {16, 13}, {17, 12}, {18, 11}, {19, 10},
            {20, 9}, {21, 8}, {22, 7}, {23, 6}, {24, 5}, {25, 4}, {26, 3}, {27, 2}, {28, 1}
        };

        /// <summary>
        /// Prize money by final rank; only ranks 1 to 10 have an entry.
        /// </summary>
        public override Dictionary<int, decimal> PrizeMoneyTable { get; } = new Dictionary<int, decimal>
        {
            { 1, 15000M }, { 2, 10000M }, { 3, 7000M }, { 4, 5000M }, { 5, 4000M }, { 6, 3500M }, { 7, 3000M },
            { 8, 2500M }, { 9, 2000M }, { 10, 1500M }
        };

        protected override void CalculateStage(IDbContext dbContext, WorldCup worldCup, WorldCupStage stage)
        {
            // Loads every competition linked to this stage together with its results; the ordering
            // fixes the sequence of CalculatePoints calls.
            List<Competition> competitions = dbContext.Set<Competition>().Include(x => x.Results)
                .Where(x => x.WorldCupStages.Any(y => y.WorldCupStageId == stage.WorldCupStageId))
                .OrderBy(x => x.DivisionDbValue).ThenBy(x => x.DistanceNumber).ToList();

            // Declared outside the loop, so a Division B distance that matches no case below keeps
            // the previous competition's table, or null if no competition came before it.
            Dictionary<int, int> table = null;
            foreach (Competition competition in competitions)
            {
                switch (competition.Division)
                {
                    // A competition with no division is scored as Division A.
                    case null:
                    case Divisions.Division_A:
                        // Example: first place earns 120 at the final and 60 at any other stage.
                        table = stage.IsFinal ? TableA2 : TableA1;
                        break;
                    case Divisions.Division_B:
                        // The distance is matched on its string identifier, and the inner switch
                        // has no default case.
                        switch (competition.Distance.DistanceId)
                        {
                            case "ID_500":
                            case "ID_1000":
                            case "ID_1500":
                                table = TableB1;
                                break;
                            case "ID_3000":
                                table = TableB2;
                                break;
                            case "ID_5000":
                                // Example: a women's 5000 pays 39 for first, while any other
                                // category pays 43.
                                table = competition.Category == Categories.Women ? TableB2 : TableB3;
                                break;
                            case "ID_10000":
                                table = TableB3;
                                break;
                        }
                        break;
                    default:
                        // Any other division value stops the stage with an exception.
                        throw new ArgumentOutOfRangeException();
                }
                CalculatePoints(worldCup, stage, competition, table);
            }
        }

        protected override void SolveTie(List<WorldCupIndividualStanding> standings, int tieIndex, int otherIndex)
        {
            // Compares the standing at tieIndex with each standing from otherIndex down to 0, and
            // returns as soon as the totals differ.
            for (; otherIndex >= 0; otherIndex--)
            {
                WorldCupIndividualStanding tieStanding = standings[tieIndex];
                WorldCupIndividualStanding otherStanding = standings[otherIndex];
                if (tieStanding.TotalPoints != otherStanding.TotalPoints)
                {
                    return; // Tie is Solved
                }
                // A check that returns true has already promoted or demoted the tied standing, so
                // the loop moves to the next neighbour. A later check runs only when the earlier
                // ones found the two equal.
                if (CanSolveTieOnVictories(tieStanding, otherStanding)) continue;
                if (CanSolveTieOnHighestPoints(tieStanding, otherStanding)) continue;
                if (CanSolveTieOnBestTime(tieStanding, otherStanding)) continue;
                tieStanding.Rank = otherStanding.Rank; // Tie is  Unsolvable
            }
        }

        private bool CanSolveTieOnVictories(WorldCupIndividualStanding tieStanding, WorldCupIndividualStanding otherStanding)
        {
            // Only Division A first places count as wins: 60 at a regular stage, 120 at the final,
            // where 60 is 11th place. Every Division B table tops out at 43 or less, so a Division
            // B score can never match them.
            int numberOfTieStandingWins = tieStanding.Points.Count(x => x.Points == (x.Stage.IsFinal ? TableA2[1] : TableA1[1]));
            int numberOfOtherStandingWins = otherStanding.Points.Count(x => x.Points == (x.Stage.IsFinal ? TableA2[1] : TableA1[1]));
            if (numberOfTieStandingWins > numberOfOtherStandingWins)
            {
                PromoteTie(tieStanding, otherStanding);
                return true;
            }
            if (numberOfTieStandingWins < numberOfOtherStandingWins)
            {
                DemoteTie(tieStanding, otherStanding);
                return true;
            }
            return false;
        }

        private bool CanSolveTieOnHighestPoints(WorldCupIndividualStanding tieStanding, WorldCupIndividualStanding otherStanding)
        {
            // Max throws InvalidOperationException on an empty sequence, so each tied standing
            // needs at least one points entry. Example: a skater whose best score is a 120 final
            // win ranks above one whose best is 60.
            int tieStandingHighestPoints = tieStanding.Points.Max(x => x.Points);
            int otherStandingHighestPoints = otherStanding.Points.Max(x => x.Points);
            if (tieStandingHighestPoints > otherStandingHighestPoints)
            {
                PromoteTie(tieStanding, otherStanding);
                return true;
            }
            if (tieStandingHighestPoints < otherStandingHighestPoints)
            {
                DemoteTie(tieStanding, otherStanding);
                return true;
            }
            return false;
        }

        private bool CanSolveTieOnBestTime(WorldCupIndividualStanding tieStanding, WorldCupIndividualStanding otherStanding)
        {
            // Only finished results count, and the smallest time across all of a standing's
            // entries is used, whatever the distance. With no finished result Min returns null,
            // and every comparison with null is false, so the method returns false and the tie
            // falls through to a shared rank.
            decimal? tieStandingLowestTime = tieStanding.Points.Where(x => x.Result.Status == ResultStatus.Finished).Min(x => x.Result.Time);
            decimal? otherStandingLowestTime = otherStanding.Points.Where(x => x.Result.Status == ResultStatus.Finished).Min(x => x.Result.Time);
            // A lower time is better, so the smaller value promotes the tied standing.
            if (tieStandingLowestTime < otherStandingLowestTime)
            {
                PromoteTie(tieStanding, otherStanding);
                return true;
            }
            if (tieStandingLowestTime > otherStandingLowestTime)
            {
                DemoteTie(tieStanding, otherStanding);
                return true;
            }
            return false;
        }

        public override string ToString()
        {
            return "WorldCup Rule 2018/2019";
        }
    }
}
