/*
 * Builds and scores World Cup team rankings for the sprint, pursuit and relay categories.
 * InitializeWorldCup finds or creates one WorldCup per category and gender for a season, and
 * groups the season's World Cup competitions at matching distances into numbered stages. Calculate
 * runs the subclass's CalculateStage for each stage, saves, then rebuilds totals, ranks and
 * optional prize money, and saves again. Subclasses supply stage scoring, the points table and
 * tie-breaking. CalculatePoints, PromoteTie and DemoteTie are helpers they can call.
 */
using System.Data.Entity;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;

namespace FenraTor.DAL.Support.WorldCupRules
{
    /// <summary>
    /// Base class for all World Cup team events
    /// </summary>
    public abstract class WorldCupTeamBase : IWorldCupRule
    {
        /// <summary>
        /// A new array is built on each read, so callers cannot change the shared list.
        /// </summary>
        public WorldCupEventCategory[] EventCategories => new[]
        {
            WorldCupEventCategory.WcTeamSprint(),
            WorldCupEventCategory.WcTeamPursuit(),
            WorldCupEventCategory.WcTeamRelay()
        };

        protected abstract void CalculateStage(IDbContext dbContext, WorldCup worldCup, WorldCupStage stage);
        protected abstract Dictionary<int, int> GetPointsTable(IDbContext dbContext, WorldCup worldCup, WorldCupStage stage, Competition competition);
        /// <summary>
        /// Implementations must set Rank on the standing at tieIndex, because CalculateStanding
        /// clears every rank first and does not assign one to a tied entry itself.
        /// </summary>
        protected abstract void SolveTie(List<WorldCupTeamStanding> standings, int tieIndex, int otherIndex);

        public void Calculate(IDbContext dbContext, WorldCup worldCup, bool assignPrizeMoney = false)
        {
            // Stages are scored in ascending Number order.
            foreach (var worldCupStage in worldCup.Stages.OrderBy(x => x.Number))
            {
                CalculateStage(dbContext, worldCup, worldCupStage);
            }

            // The first save stores the stage points. The second stores the totals, ranks and
            // prize money worked out from them.
            dbContext.SaveChanges();

            CalculateStanding(worldCup, assignPrizeMoney);

            dbContext.SaveChanges();
        }

        /// <summary>
        /// Only one stage is rescored, but the full standing is still rebuilt from the points of
        /// every stage.
        /// </summary>
        public void Calculate(IDbContext dbContext, WorldCup worldCup, WorldCupStage stage, bool assignPrizeMoney = false)
        {
            CalculateStage(dbContext, worldCup, stage);

            dbContext.SaveChanges();

            CalculateStanding(worldCup, assignPrizeMoney);

            dbContext.SaveChanges();
        }

        public virtual List<WorldCup> InitializeWorldCup(IDbContext dbContext, Season season)
        {
            var worldCupType = DbEnum.GetDbValue(EventTypes.WorldCup);
            var result = new List<WorldCup>();

            foreach (var eventCategory in EventCategories)
            {
                foreach (var category in new[] { Categories.Men, Categories.Women })
                {
                    var categoryDbValue = DbEnum.GetDbValue(category);
                    // Stages and their competitions are loaded eagerly so that the stage lookup
                    // further down can match competitions already linked.
                    var worldCup = dbContext.Set<WorldCup>()
                                            .Include(x => x.Stages.Select(y => y.Competitions))
                                            .FirstOrDefault(
                        x => x.EventCategory.EventCategoryId == eventCategory.EventCategoryId &&
                             x.CategoryDbValue == categoryDbValue &&
                             x.SeasonId == season.SeasonId
                        );
                    if (worldCup == null)
                    {
                        worldCup = new WorldCup
                        {
                            SeasonId = season.SeasonId,
                            EventCategory = eventCategory,
                            Category = category
                        };
                        dbContext.Set<WorldCup>().Add(worldCup);
                    }
                    result.Add(worldCup);

                    // The name begins with this object's ToString value. Rule stores the concrete
                    // subclass's full type name.
                    worldCup.Name = $"{this} {eventCategory.Name} {(category == Categories.Men ? "Men" : "Women")}";
                    worldCup.Rule = GetType().FullName;

                    var wcDistances = new string[] {};
                    // Any other category id leaves the list empty, so no competition matches and
                    // no stage is added.
                    switch (eventCategory.EventCategoryId)
                    {
                        case "WC_TP":
                            wcDistances = new[] {"TP_8LAPS", "TP_6LAPS"};
                            break;
                        case "WC_TS":
                            wcDistances = new [] { "TS_3LAPS" };
                            break;
                        case "WC_TR":
                            wcDistances = new [] { "TR_7LAPS" };
                            break;
                        default:
                            break;
                    }
                    foreach (var competition in dbContext.Set<Competition>()
                                                         .Where(x => x.Event.SeasonId == season.SeasonId &&
                                                                     x.Event.TypeDbValue == worldCupType &&
                                                                     x.CategoryDbValue == categoryDbValue &&
                                                                     wcDistances.Contains(x.Distance.DistanceId))
                                                         .OrderBy(x => x.ScheduleTime).ToList())
                    {
                        // A competition already linked through the same event and distance number
                        // reuses its stage. Otherwise it opens a new one: three unlinked
                        // competitions in schedule order become Stage 1, Stage 2 and Stage 3.
                        var stage = worldCup.Stages.FirstOrDefault(x => x.Competitions.Any(c => c.EventId == competition.EventId && c.DistanceNumber == competition.DistanceNumber));
                        if (stage == null)
                        {
                            stage = new WorldCupStage
                            {
                                Name = $"Stage {worldCup.Stages.Count + 1}",
                                Number = worldCup.Stages.Count + 1
                            };
                            worldCup.Stages.Add(stage);
                        }

                        stage.Competitions.Add(competition);
                    }
                }
            }

            // A single save covers every WorldCup and stage created or changed in both loops.
            dbContext.SaveChanges();

            return result;
        }

        protected virtual void CalculatePoints(WorldCup worldCup, WorldCupStage stage, Competition competition, Dictionary<int, int> pointTable)
        {
            foreach (TeamResult result in competition.Results.Cast<TeamResult>())
            {
                // Only finished and did-not-finish results score. Skaters with any other status
                // get no standing from this result.
                if (result.Status != ResultStatus.Finished && result.Status != ResultStatus.DidNotFinish)
                {
                    continue;
                }

                var team = (TeamCompetitor) result.Competitor;
                var standing =
                    worldCup.TeamStandings.FirstOrDefault(
                        x => x.Country.Code == team.Country.Code && team.Category == worldCup.Category);
                if (standing == null)
                {
                    standing = new WorldCupTeamStanding
                    {
                        WorldCupId = worldCup.WorldCupId,
                        TeamName = team.Name,
                        Category = worldCup.Category,
                        Country = team.Country
                    };
                    worldCup.TeamStandings.Add(standing);
                }

                // Each standing keeps one point row per stage, so running it again overwrites the
                // value instead of adding to it.
                var points = standing.Points.FirstOrDefault(x => x.StageId == stage.WorldCupStageId);
                if (points == null)
                {
                    points = new WorldCupTeamPoint
                    {
                        StageId = stage.WorldCupStageId,
                        Stage = stage,
                        Result = result
                    };
                    standing.Points.Add(points);
                }

                // A null rank is looked up as 0, and a rank missing from the table scores 0: with
                // table {1: 100, 2: 80}, rank 3 gets 0.
                points.Points = pointTable.ContainsKey(result.Rank ?? 0)
                    ? pointTable[result.Rank ?? 0]
                    : 0;
            }
        }

        protected virtual void CalculateStanding(WorldCup worldCup, bool assignPrizeMoney)
        {
            foreach (var standing in worldCup.TeamStandings)
            {
                // Ranks and prize money are cleared so that stale values cannot survive. Status is
                // set to Finished only when it was null.
                standing.Rank = null;
                standing.PrizeMoney = null;
                standing.Status = standing.Status ?? ResultStatus.Finished;
                standing.TotalPoints = standing.Points.Sum(x => x.Points);
            }

            // OrderByDescending is stable, so teams with equal totals keep their TeamStandings
            // order until SolveTie looks at them.
            var standings = worldCup.TeamStandings.OrderByDescending(x => x.TotalPoints).ToList();
            for (var index = 0; index < standings.Count; index++)
            {
                var standing = standings[index];
                // Totals 50, 40, 40 give rank 1 and rank 2 directly, then SolveTie(standings, 2,
                // 1) settles the third entry.
                if (index > 0 && standings[index - 1].TotalPoints == standing.TotalPoints)
                {
                    SolveTie(standings, index, index - 1);
                }
                else
                {
                    standing.Rank = index + 1;
                }
            }

            if (!assignPrizeMoney)
            {
                return;
            }

            // An empty table, which the default PrizeMoneyTable is, selects no standings.
            foreach (var standing in standings.Where(x => x.Rank <= PrizeMoneyTable.Keys.DefaultIfEmpty().Max()))
            {
                // A rank inside the range but missing from the table gets null prize money.
                standing.PrizeMoney = PrizeMoneyTable.ContainsKey(standing.Rank ?? 0)
                    ? PrizeMoneyTable[standing.Rank ?? 0]
                    : (decimal?)null;
            }
        }

        protected void PromoteTie(WorldCupTeamStanding tieStanding, WorldCupTeamStanding otherStanding)
        {
            // The tied standing takes the other's rank if it has none or a worse one, and the
            // other moves down one place: other at 2 and tie at null gives tie 2 and other 3.
            if (tieStanding.Rank == null || tieStanding.Rank > otherStanding.Rank)
            {
                tieStanding.Rank = otherStanding.Rank;
            }
            otherStanding.Rank = otherStanding.Rank + 1;
        }
        protected void DemoteTie(WorldCupTeamStanding tieStanding, WorldCupTeamStanding otherStanding)
        {
            // The tied standing is placed one below the other unless it is already ranked below
            // it: other at 2 gives tie 3.
            if (tieStanding.Rank == null || tieStanding.Rank <= otherStanding.Rank)
            {
                tieStanding.Rank = otherStanding.Rank + 1;
            }
        }

        /// <summary>
        /// Empty by default, so prize money is assigned only when a subclass overrides this table.
        /// </summary>
        public virtual Dictionary<int, decimal> PrizeMoneyTable { get; } = new Dictionary<int, decimal>();
    }
}
