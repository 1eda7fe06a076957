/*
 * Scores the 2026/27 team events through separate helpers for cup setup, point tables and
 * standings, keeping one point entry per country and stage. CalculateStage walks the stage's
 * competitions in a fixed order and gives each country the points of the first usable result it
 * meets. It then deletes the stage's older point entries that were not written again. Standings,
 * including prize money for places 1 to 5, are left to WorldCup202627Standings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;

namespace FenraTor.DAL.Support.WorldCupRules
{
    public class WcTeam202627 : WorldCupTeamBase
    {
        /// <summary>
        /// Prize money by final rank, for places 1 to 5 only.
        /// </summary>
        public override Dictionary<int, decimal> PrizeMoneyTable { get; } = new Dictionary<int, decimal>()
        {
            { 1, 20000m },
            { 2, 14000m },
            { 3, 12000m },
            { 4, 8000m },
            { 5, 6000m },
        };

        public override string ToString()
        {
            return "ISU World Cup 2026/2027";
        }

        public override List<WorldCup> InitializeWorldCup(IDbContext dbContext, Season season)
        {
            // Setup is delegated entirely, and this rule instance is passed along.
            return WorldCup202627Initialization.Initialize(dbContext, season, this, true);
        }

        protected override Dictionary<int, int> GetPointsTable(IDbContext dbContext, WorldCup worldCup, WorldCupStage stage, Competition competition)
        {
            // The table can depend on the other competitions of the stage, so all of them are
            // passed.
            return WorldCup202627Points.GetTable(competition, stage.Competitions.ToList());
        }

        protected override void CalculateStage(IDbContext dbContext, WorldCup worldCup, WorldCupStage stage)
        {
            // Team relays count only for distance numbers 1 and 2. The ordering decides which
            // result a country keeps, because the first one processed wins; a country in both
            // relay races, for example, keeps its race 1 result.
            var teamCompetitions = stage.Competitions
                .Where(x => x.Distance.DistanceType != DistanceType.TeamRelay || x.DistanceNumber == 1 || x.DistanceNumber == 2)
                .OrderBy(x => x.DistanceNumber)
                .ThenBy(x => x.DivisionDbValue)
                .ThenBy(x => x.ScheduleTime)
                .ThenBy(x => x.CompetitionId)
                .ToList();

            // Holds the point entries written in this pass; any other entry for the stage is
            // removed at the end.
            var retained = new HashSet<WorldCupTeamPoint>();
            // Holds the country codes already scored for this stage, so a country gets at most one
            // point entry per stage.
            var updatedTeams = new HashSet<string>();

            foreach (var competition in teamCompetitions)
            {
                var pointsTable = GetPointsTable(dbContext, worldCup, stage, competition);

                // Results without a status are skipped and don't claim the country.
                foreach (TeamResult result in competition.Results.Cast<TeamResult>().Where(x => x.Status != null))
                {
                    if (competition.Distance.DistanceType == DistanceType.TeamRelay)
                    {
                        // In relay race 2, unranked teams and places 1 to 4 are skipped. Only
                        // teams placed 5th or lower can take points from it, and only if their
                        // country wasn't scored earlier.
                        if (competition.DistanceNumber == 2 && (!result.Rank.HasValue || result.Rank <= 4))
                        {
                            continue;
                        }
                    }

                    var team = (TeamCompetitor)result.Competitor;

                    if (!updatedTeams.Add(team.Country.Code))
                    {
                        continue;
                    }

                    // Standings are matched by country code, not by team name, and the name and
                    // category are refreshed just below.
                    var standing = worldCup.TeamStandings.FirstOrDefault(x => x.Country.Code == team.Country.Code);

                    if (standing == null)
                    {
                        standing = new WorldCupTeamStanding()
                        {
                            WorldCup = worldCup,
                            WorldCupId = worldCup.WorldCupId,
                            TeamName = team.Name,
                            Country = team.Country,
                            Category = worldCup.Category,
                        };

                        worldCup.TeamStandings.Add(standing);
                    }

                    standing.TeamName = team.Name;
                    standing.Category = worldCup.Category;

                    // The stage's existing point entry is reused on recalculation instead of
                    // adding a second one.
                    var point = standing.Points.FirstOrDefault(x => x.StageId == stage.WorldCupStageId);

                    if (point == null)
                    {
                        point = new WorldCupTeamPoint()
                        {
                            Stage = stage,
                            StageId = stage.WorldCupStageId,
                            Standing = standing,
                        };

                        standing.Points.Add(point);
                    }

                    point.Result = result;
                    point.ResultId = result.ResultId;
                    // Points need an eligible result and a rank that has a key in the table.
                    // Otherwise the entry gets 0 but is still kept; a missing rank is looked up as
                    // 0.
                    point.Points = WorldCup202627Points.IsEligible(result) && pointsTable.TryGetValue(result.Rank.GetValueOrDefault(), out var points) ? points : 0;
                    retained.Add(point);
                }
            }

            foreach (var standing in worldCup.TeamStandings)
            {
                // ToList copies the stale entries first, so removing them doesn't change the
                // collection being enumerated. Each one is removed from the context, the standing
                // and the stage.
                foreach (var point in standing.Points.Where(x => x.StageId == stage.WorldCupStageId && !retained.Contains(x)).ToList())
                {
                    dbContext.Set<WorldCupTeamPoint>().Remove(point);
                    standing.Points.Remove(point);
                    stage.TeamPoints.Remove(point);
                }
            }
        }

        protected override void CalculateStanding(WorldCup worldCup, bool assignPrizeMoney)
        {
            // Ranking and prize money are left to the shared 2026/27 standings helper, which gets
            // the prize table and the assignPrizeMoney flag.
            WorldCup202627Standings.Calculate(worldCup.TeamStandings, 
                x => x.Points, 
                x => x.Stage, 
                x => x.Result, 
                PrizeMoneyTable, 
                assignPrizeMoney);
        }

        /// <summary>
        /// Left empty, so this rule set breaks no ties in this hook.
        /// </summary>
        protected override void SolveTie(List<WorldCupTeamStanding> standings, int tieIndex, int otherIndex)
        {
        }
    }
}
