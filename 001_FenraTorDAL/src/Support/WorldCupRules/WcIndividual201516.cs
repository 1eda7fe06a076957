/*
 * Awards World Cup points for the 2015/2016 season and ranks skaters who finish level on total
 * points. CalculateStage loads each competition of a stage with its results, picks a
 * rank-to-points table for it and passes both to the inherited CalculatePoints. SolveTie compares
 * a tied standing with its neighbours on the same total by number of wins, then best single score,
 * then the score from the latest stage. When all three are equal, the tied standing takes the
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
    public class WcIndividual201516 : WorldCupIndividualBase
    {
        /// <summary>
        /// Points by rank for a regular-stage Division A race with more than 16 results: 24 places,
        /// from 100 for first down to 1.
        /// </summary>
        public Dictionary<int, int> TableA1 { get; } = new Dictionary<int, int>
        {
            {1, 100}, {2, 80}, {3, 70}, {4, 60}, {5, 50}, {6, 45}, {7, 40}, {8, 36}, {9, 32}, {10, 28},
            {11, 24}, {12, 21}, {13, 18}, {14, 16}, {15, 14}, {16, 12}, {17, 10}, {18, 8}, {19, 6}, {20, 5},
            {21, 4}, {22, 3}, {23, 2}, {24, 1}
        };

        /// <summary>
        /// Used for a regular-stage Division A race with 16 or fewer results; it stops at 16th
        /// place and gives the same 100 for first as TableA1.
        /// </summary>
        public Dictionary<int, int> TableA2 { get; } = new Dictionary<int, int>
        {
            {1, 100}, {2, 80}, {3, 70}, {4, 60}, {5, 50}, {6, 45}, {7, 40}, {8, 35}, {9, 30}, {10, 25},
            {11, 21}, {12, 18}, {13, 16}, {14, 14}, {15, 12}, {16, 10}
        };

        /// <summary>
        /// Final-stage Division A table: the top five places score more than in TableA1 (150 for
        /// first), places 6 to 20 match TableA1, and it ends at 20th.
        /// </summary>
        public Dictionary<int, int> TableA3 { get; } = new Dictionary<int, int>
        {
            {1, 150}, {2, 120}, {3, 104}, {4, 90}, {5, 76}, {6, 45}, {7, 40}, {8, 36}, {9, 32}, {10, 28},
            {11, 24}, {12, 21}, {13, 18}, {14, 16}, {15, 14}, {16, 12}, {17, 10}, {18, 8}, {19, 6}, {20, 5},
        };

        /// <summary>
        /// Division B table with 9 places and 25 for first, picked only after a TableA1 or TableB1
        /// competition.
        /// </summary>
        public Dictionary<int, int> TableB1 { get; } = new Dictionary<int, int>
        {
            {1, 25}, {2, 19}, {3, 15}, {4, 11}, {5, 8}, {6, 6}, {7, 4}, {8, 2}, {9, 1}
        };

        /// <summary>
        /// Division B table with 14 places and 32 for first, the fallback whenever TableB1 is not
        /// picked.
        /// </summary>
        public Dictionary<int, int> TableB2 { get; } = new Dictionary<int, int>
        {
            {1, 32}, {2, 27}, {3, 23}, {4, 19}, {5, 15}, {6, 11}, {7, 9}, {8, 7}, {9, 6},
            {10, 5}, {11, 4}, {12, 3}, {13, 2}, {14, 1}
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
            // Competitions are ordered by division and then distance because the Division B choice
            // below reads the table left by the previous competition.
            List<Competition> competitions = dbContext.Set<Competition>().Include(x => x.Results)
                .Where(x => x.WorldCupStages.Any(y => y.WorldCupStageId == stage.WorldCupStageId))
                .OrderBy(x => x.DivisionDbValue).ThenBy(x => x.DistanceNumber).ToList();

            // Declared outside the loop so its value carries from one competition to the next,
            // which the Division B case relies on.
            Dictionary<int, int> table = null;
            foreach (Competition competition in competitions)
            {
                switch (competition.Division)
                {
                    // A competition with no division is scored as Division A.
                    case null:
                    case Divisions.Division_A:
                        if (stage.IsFinal)
                        {
                            table = TableA3;
                        }
                        else
                        {
                            // Example: a race with 20 results uses TableA1, and one with 16 uses
                            // TableA2.
                            table = competition.Results.Count > 16 ? TableA1 : TableA2;
                        }
                        break;
                    case Divisions.Division_B:
                        // TableB1 is chosen only if the previous competition used TableA1 or
                        // TableB1, so once chosen it stays for the following Division B races.
                        // After TableA2, TableA3, TableB2 or no earlier competition (null),
                        // TableB2 is used. Example: at a regular stage whose last Division A race
                        // had 18 results, Division B gets TableB1; at a final, the preceding
                        // TableA3 gives TableB2.
                        table = table == TableA1 || table == TableB1 ? TableB1 : TableB2;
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
                if (CanSolveTieOnLatestScore(tieStanding, otherStanding)) continue;
                tieStanding.Rank = otherStanding.Rank; // Tie is  Unsolvable
            }
        }

        private bool CanSolveTieOnVictories(WorldCupIndividualStanding tieStanding, WorldCupIndividualStanding otherStanding)
        {
            // A win is recognised by its value: 100 is first place in TableA1 and TableA2, and 150
            // in TableA3. No Division B table reaches either value.
            int numberOfTieStandingWins = tieStanding.Points.Count(x => x.Points == TableA1[1] || x.Points == TableA3[1]);
            int numberOfOtherStandingWins = otherStanding.Points.Count(x => x.Points == TableA1[1] || x.Points == TableA3[1]);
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
            // needs at least one points entry.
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

        private bool CanSolveTieOnLatestScore(WorldCupIndividualStanding tieStanding, WorldCupIndividualStanding otherStanding)
        {
            // The entry from the highest-numbered stage decides. OrderByDescending is stable, so
            // if two entries share that number, the one earlier in Points is used. First throws if
            // Points is empty.
            int tieLatestScore = tieStanding.Points.OrderByDescending(x => x.Stage.Number).First().Points;
            int otherLatestScore = otherStanding.Points.OrderByDescending(x => x.Stage.Number).First().Points;
            if (tieLatestScore > otherLatestScore)
            {
                PromoteTie(tieStanding, otherStanding);
                return true;
            }
            if (tieLatestScore < otherLatestScore)
            {
                DemoteTie(tieStanding, otherStanding);
                return true;
            }
            return false;
        }

        public override string ToString()
        {
            return "WorldCup Rule 2015/2016";
        }
    }
}
