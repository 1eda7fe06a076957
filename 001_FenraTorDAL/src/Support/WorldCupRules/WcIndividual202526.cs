/*
 * Assigns World Cup points for every competition in a stage. Competitions load with their results
 * and are walked in a fixed order. For each one a points table is picked from its division, and
 * for Division B also from its distance. The inherited CalculatePoints applies that table.
 * Division B mass starts (MS_16LAPS) use their own 20-place table.
 */
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;

namespace FenraTor.DAL.Support.WorldCupRules
{
    public class WcIndividual202526 : WcIndividual202425
    {
        /// <summary>
        /// Rank r earns 21 − r points: rank 1 gets 20 and rank 20 gets 1. Ranks outside 1–20 have
        /// no entry. Because the property is declared with new, it hides the inherited TableB4 only
        /// where it is reached through this class, as CalculateStage below does.
        /// </summary>
        public new Dictionary<int, int> TableB4 { get; } = new Dictionary<int, int>
            { { 1, 20 }, { 2, 19 }, { 3, 18 }, { 4, 17 }, { 5, 16 }, { 6, 15 }, { 7, 14 }, { 8, 13 }, { 9, 12 }, { 10, 11 }, { 11, 10 }, { 12, 9 }, { 13, 8 }, { 14, 7 }, { 15, 6 }, { 16, 5 }, { 17, 4 }, { 18, 3 }, { 19, 2 }, { 20, 1 } };

        public override string ToString() { return "ISU World Cup 2025/2026"; }

        protected override void CalculateStage(IDbContext dbContext, WorldCup worldCup, WorldCupStage stage)
        {
            // ToList runs the query before points are written, so results are already loaded
            // through Include. Competitions are processed by DivisionDbValue and then
            // DistanceNumber, both descending.
            foreach (var competition in dbContext.Set<Competition>().Include(x => x.Results).Where(x => x.WorldCupStages.Any(y => y.WorldCupStageId == stage.WorldCupStageId)).OrderByDescending(x => x.DivisionDbValue).ThenByDescending(x => x.DistanceNumber).ToList())
            {
                Dictionary<int, int> table;
                switch (competition.Division)
                {
                    // A competition with no division is scored as Division A. The final stage uses
                    // TableA2; every other stage uses TableA1.
                    case null:
                    case Divisions.Division_A:
                        table = stage.IsFinal ? TableA2 : TableA1;
                        break;
                    case Divisions.Division_B:
                        // Division B picks its table from the distance id. A distance not listed
                        // here throws instead of silently scoring nothing.
                        switch (competition.Distance.DistanceId)
                        {
                            case "ID_500":
                            case "ID_1000":
                            case "ID_1500":
                                table = TableB1;
                                break;
                            case "MS_16LAPS":
                                table = TableB4;
                                break;
                            case "ID_3000":
                                table = TableB2;
                                break;
                            case "ID_5000":
                                // In Division B the 5000 m takes the 3000 m table for women's races
                                // and the 10000 m table otherwise.
                                table = competition.Category == Categories.Women ? TableB2 : TableB3;
                                break;
                            case "ID_10000":
                                table = TableB3;
                                break;
                            default:
                                throw new System.ArgumentOutOfRangeException();
                        }
                        break;
                    default:
                        // Any division other than none, A or B throws, which stops the loop for
                        // the rest of the stage.
                        throw new System.ArgumentOutOfRangeException();
                }

                CalculatePoints(worldCup, stage, competition, table);
            }
        }
    }
}
