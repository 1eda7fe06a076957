/*
 * Computes one season's individual World Cup points per stage, then ranks the standings and
 * assigns prize money through helper classes. CalculateStage sorts the stage's competitions,
 * builds a points table for each, and records one point row per skater per stage. It then deletes
 * stale rows for that stage. CalculateStanding hands the collected points to
 * WorldCup202627Standings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;

namespace FenraTor.DAL.Support.WorldCupRules
{
    public class WcIndividual202627 : WorldCupIndividualBase
    {
        /// <summary>
        /// Prize money exists only for final places 1 to 10; places below that have no entry.
        /// </summary>
        public override Dictionary<int, decimal> PrizeMoneyTable { get; } = new Dictionary<int, decimal>
        {
            { 1, 18000 },
            { 2, 12000 },
            { 3, 10000 },
            { 4, 7000 },
            { 5, 5000 },
            { 6, 5000 },
            { 7, 4000 },
            { 8, 3000 },
            { 9, 2000 },
            { 10, 2000 }
        };

        public override string ToString() { return "ISU World Cup 2026/2027"; }

        public override List<WorldCup> InitializeWorldCup(IDbContext dbContext, Season season) { return WorldCup202627Initialization.Initialize(dbContext, season, this, false); }

        protected override void CalculateStage(IDbContext dbContext, WorldCup worldCup, WorldCupStage stage)
        {
            // Mass starts count only when IsFinalRound accepts them. The order is division,
            // schedule time, then id as a tiebreak, and it fixes which result counts when a skater
            // appears twice.
            var competitions = stage.Competitions
                                   .Where(x => x.Distance.DistanceType != DistanceType.MassStart ||
                                               WorldCup202627Points.IsFinalRound(x))
                                   .OrderBy(x => x.DivisionDbValue)
                                   .ThenBy(x => x.ScheduleTime)
                                   .ThenBy(x => x.CompetitionId)
                                   .ToList();
            // Each table is built with the whole filtered list, so GetTable can choose a
            // competition's table based on the other races in the stage.
            var tables = competitions.ToDictionary(x => x,
                                                   x => WorldCup202627Points.GetTable(x, competitions));
            // A skater counts only once per stage: the first result in the sorted order is scored,
            // and any later result is skipped. Results with a null Status are ignored.
            var skaters = new HashSet<int>();
            var retained = new HashSet<WorldCupIndividualPoint>();
            foreach (var competition in competitions)
            {
                foreach (var result in competition.Results.Where(x => x.Status != null))
                {
                    var ic = (IndividualCompetitor)result.Competitor;
                    if (!skaters.Add(ic.SkaterId))
                    {
                        continue;
                    }

                    // The standing and the stage's point row are reused when present, so
                    // recalculating a stage updates rows instead of duplicating them.
                    var standing = worldCup.IndividualStandings.FirstOrDefault(x => x.SkaterId == ic.SkaterId);
                    if (standing == null)
                    {
                        standing = new WorldCupIndividualStanding
                                   {
                                           WorldCup = worldCup,
                                           WorldCupId = worldCup.WorldCupId,
                                           SkaterId = ic.SkaterId,
                                           Skater = ic.Skater
                                   };
                        worldCup.IndividualStandings.Add(standing);
                    }

                    var point = standing.Points.FirstOrDefault(x => x.StageId == stage.WorldCupStageId);
                    if (point == null)
                    {
                        point = new WorldCupIndividualPoint
                                {
                                        Stage = stage,
                                        StageId = stage.WorldCupStageId,
                                        Standing = standing
                                };
                        standing.Points.Add(point);
                    }

                    point.Result = result;
                    point.ResultId = result.ResultId;
                    // A result scores 0 if IsEligible rejects it or its rank is not in the table.
                    // A missing rank becomes key 0. For example, rank 3 takes the table's value
                    // for 3, while rank 40 in a 20-place table gets 0.
                    point.Points = !WorldCup202627Points.IsEligible(result) ||
                                   !tables[competition].TryGetValue(result.Rank.GetValueOrDefault(), out var awarded)
                                           ? 0
                                           : awarded;
                    retained.Add(point);
                }
            }

            // Any row for this stage that was not touched above is removed from the context, the
            // standing and the stage. This covers, for example, a skater whose result no longer
            // exists.
            foreach (var standing in worldCup.IndividualStandings)
            {
                foreach (var rule in standing.Points
                                            .Where(x => x.StageId == stage.WorldCupStageId && !retained.Contains(x))
                                            .ToList())
                {
                    dbContext.Set<WorldCupIndividualPoint>().Remove(rule);
                    standing.Points.Remove(rule);
                    stage.IndividualPoints.Remove(rule);
                }
            }
        }

        /// <summary>
        /// Ranking, and prize money when assignPrizeMoney is set, come from the shared standings
        /// routine, given selectors for points, stage and result.
        /// </summary>
        protected override void CalculateStanding(WorldCup worldCup, bool assignPrizeMoney)
        {
            WorldCup202627Standings.Calculate(worldCup.IndividualStandings,
                                              x => x.Points,
                                              x => x.Stage,
                                              x => x.Result,
                                              PrizeMoneyTable,
                                              assignPrizeMoney);
        }

        /// <summary>
        /// No tie-breaking happens at this step.
        /// </summary>
        protected override void SolveTie(List<WorldCupIndividualStanding> standings, int tieIndex, int otherIndex) { }
    }
}
