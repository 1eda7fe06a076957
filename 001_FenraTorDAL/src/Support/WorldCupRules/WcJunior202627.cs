/*
 * Computes Junior World Cup standings, individual or team depending on the cup's event category.
 * Calculate runs either one stage or every stage in Number order. Each stage keeps the races the
 * schedule matches to the cup and gets their awards from JuniorWorldCup202627Points. Each award is
 * upserted as one point row per competitor per stage, and rows the stage no longer produces are
 * deleted. The whole cup is then reranked through JuniorWorldCup202627Ranking, and the context is
 * saved once at the end. Both Score aliases name the same type.
 */
using System.Collections.Generic;
using System.Linq;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using ScoreIndividual = FenraTor.DAL.Support.WorldCupRules.JuniorWorldCup202627Ranking.Score;
using ScoreTeam = FenraTor.DAL.Support.WorldCupRules.JuniorWorldCup202627Ranking.Score;

namespace FenraTor.DAL.Support.WorldCupRules
{
    public class WcJunior202627 : IWorldCupRule
    {
        /// <summary>
        /// Stays empty, and assignPrizeMoney is not passed on, so this rule assigns no prize money.
        /// </summary>
        public Dictionary<int, decimal> PrizeMoneyTable { get; } = new Dictionary<int, decimal>();

        public override string ToString() { return "ISU Junior World Cup 2026/2027"; }

        public List<WorldCup> InitializeWorldCup(IDbContext dbContext, Season season)
        {
            return JuniorWorldCup202627Schedule.Initialize(dbContext, season);
        }

        /// <summary>
        /// A null stage means recalculating every stage of the cup.
        /// </summary>
        public void Calculate(IDbContext dbContext, WorldCup worldCup, bool assignPrizeMoney = false)
        {
            Calculate(dbContext, worldCup, null, assignPrizeMoney);
        }

        /// <summary>
        /// SaveChanges comes after all point changes and the ranking, so one call persists the lot.
        /// </summary>
        public void Calculate(IDbContext dbContext, WorldCup worldCup, WorldCupStage stage, bool assignPrizeMoney = false)
        {
            CalculateCup(dbContext, worldCup, stage);
            dbContext.SaveChanges();
        }

        /// <summary>
        /// The cup type depends only on the event category id. A team cup gets team points; every
        /// other cup gets individual points.
        /// </summary>
        private static bool IsTeamCup(WorldCup cup) { return cup.EventCategory.EventCategoryId == "WC_TP"; }

        private static bool IsMassStartCup(WorldCup cup) { return cup.EventCategory.EventCategoryId == "WC_MS"; }

        private static List<Competition> StageRaces(WorldCup cup, WorldCupStage stage)
        {
            return stage.Competitions.Where(x => JuniorWorldCup202627Schedule.Matches(cup, x)).ToList();
        }

        /// <summary>
        /// The mass start flag is passed to the individual award calculation, which decides how it
        /// is used.
        /// </summary>
        private static void CalculateStage(IDbContext dbContext, WorldCup cup, WorldCupStage stage)
        {
            var races = StageRaces(cup, stage);
            if (IsTeamCup(cup))
            {
                SaveTeamPoints(dbContext, cup, stage, JuniorWorldCup202627Points.TeamAwards(races));
                return;
            }

            SaveIndividualPoints(dbContext,
                                 cup,
                                 stage,
                                 JuniorWorldCup202627Points.IndividualAwards(races, IsMassStartCup(cup)));
        }

        /// <summary>
        /// A skater listed twice in awards updates the same stage row, so the last award wins.
        /// </summary>
        private static void SaveIndividualPoints(IDbContext dbContext,
                                                 WorldCup cup,
                                                 WorldCupStage stage,
                                                 IEnumerable<(Result Result, int Points)> awards)
        {
            // Keyed by skater, so new standings are found on later awards. Duplicate SkaterIds
            // among existing standings make ToDictionary throw.
            var standings = cup.IndividualStandings.ToDictionary(x => x.SkaterId);
            var retained = new HashSet<WorldCupIndividualPoint>();
            foreach (var (result, awarded) in awards)
            {
                var skater = (IndividualCompetitor)result.Competitor;
                // A new standing sets only the WorldCup navigation and SkaterId, and it is added
                // both to the map and to the cup.
                if (!standings.TryGetValue(skater.SkaterId, out var standing))
                {
                    standing = new WorldCupIndividualStanding
                               {
                                       WorldCup = cup,
                                       SkaterId = skater.SkaterId
                               };
                    standings.Add(skater.SkaterId, standing);
                    cup.IndividualStandings.Add(standing);
                }

                // IsStage also matches by reference, so a stage without an id yet still finds its
                // own new rows.
                var point = standing.Points.FirstOrDefault(x => IsStage(x.Stage, stage, x.StageId));
                if (point == null)
                {
                    point = new WorldCupIndividualPoint
                            {
                                    Stage = stage,
                                    Standing = standing
                            };
                    standing.Points.Add(point);
                }

                point.Result = result;
                point.ResultId = result.ResultId;
                point.Points = awarded;
                retained.Add(point);
            }

            // Stale rows for this stage are removed from the context, the standing and the stage.
            // Standings created above are included but have nothing to remove.
            foreach (var standing in standings.Values)
            {
                foreach (var point in standing.Points.Where(x => IsStage(x.Stage, stage, x.StageId) &&
                                                                 !retained.Contains(x)).ToList())
                {
                    dbContext.Set<WorldCupIndividualPoint>().Remove(point);
                    standing.Points.Remove(point);
                    stage.IndividualPoints.Remove(point);
                }
            }
        }

        private static void SaveTeamPoints(IDbContext dbContext,
                                           WorldCup cup,
                                           WorldCupStage stage,
                                           IEnumerable<(TeamResult Result, int Points)> awards)
        {
            // Teams are keyed by country code, one standing per country; duplicate codes among
            // existing standings make ToDictionary throw.
            var standings = cup.TeamStandings.ToDictionary(x => x.Country.Code);
            var retained = new HashSet<WorldCupTeamPoint>();
            foreach (var (result, awarded) in awards)
            {
                var team = (TeamCompetitor)result.Competitor;
                if (!standings.TryGetValue(team.Country.Code, out var standing))
                {
                    standing = new WorldCupTeamStanding
                               {
                                       WorldCup = cup,
                                       Country = team.Country,
                                       Category = cup.Category
                               };
                    standings.Add(team.Country.Code, standing);
                    cup.TeamStandings.Add(standing);
                }

                // The team name is overwritten on every award, so the name from the last award for
                // that country is kept.
                standing.TeamName = team.Name;
                var point = standing.Points.FirstOrDefault(x => IsStage(x.Stage, stage, x.StageId));
                if (point == null)
                {
                    point = new WorldCupTeamPoint
                            {
                                    Stage = stage,
                                    Standing = standing
                            };
                    standing.Points.Add(point);
                }

                point.Result = result;
                point.ResultId = result.ResultId;
                point.Points = awarded;
                retained.Add(point);
            }

            foreach (var standing in standings.Values)
            {
                foreach (var point in standing.Points.Where(x => IsStage(x.Stage, stage, x.StageId) &&
                                                                 !retained.Contains(x)).ToList())
                {
                    dbContext.Set<WorldCupTeamPoint>().Remove(point);
                    standing.Points.Remove(point);
                    stage.TeamPoints.Remove(point);
                }
            }
        }

        /// <summary>
        /// Two stages count as the same if they are the same object, or if the stage is saved
        /// (nonzero id) and the point's StageId matches. For example, an unsaved stage with id 0
        /// matches only by reference, never a row whose StageId is 0.
        /// </summary>
        private static bool IsStage(WorldCupStage owner, WorldCupStage stage, int stageId)
        {
            return ReferenceEquals(owner, stage) ||
                   stage.WorldCupStageId != 0 && stageId == stage.WorldCupStageId;
        }

        /// <summary>
        /// The ranking below always covers the whole cup, even when only one stage was
        /// recalculated.
        /// </summary>
        private static void CalculateCup(IDbContext dbContext, WorldCup cup, WorldCupStage stage)
        {
            if (stage != null)
            {
                CalculateStage(dbContext, cup, stage);
            }
            else
            {
                // Stages run in Number order; each one only touches its own point rows.
                foreach (var s in cup.Stages.OrderBy(x => x.Number))
                {
                    CalculateStage(dbContext, cup, s);
                }
            }

            // Each point row becomes a Score of stage, result and points, which the ranking uses
            // to order the standings.
            if (IsTeamCup(cup))
            {
                JuniorWorldCup202627Ranking.Calculate(cup,
                                                      cup.TeamStandings,
                                                      x => x.Points.Select(p => new ScoreTeam(p.Stage,
                                                                                              p.Result,
                                                                                              p.Points)));
            }
            else
            {
                JuniorWorldCup202627Ranking.Calculate(cup,
                                                      cup.IndividualStandings,
                                                      x => x.Points.Select(p => new ScoreIndividual(p.Stage,
                                                                                                    p.Result,
                                                                                                    p.Points)));
            }
        }
    }
}
