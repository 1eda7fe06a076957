/*
 * Scores a season's World Cup team events by turning each team's finishing rank into points from a
 * table for its division. InitializeWorldCup builds or updates a men's and a women's cup for each
 * event category, groups the team pursuit races into numbered stages and saves once at the end.
 * CalculateStage sorts a stage's competitions by division and then distance number, picks a table
 * for each through GetPointsTable, and hands both to the base CalculatePoints. When standings tie
 * on total points, SolveTie compares wins, then the best single score, then the fastest finished
 * time.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;

namespace FenraTor.DAL.Support.WorldCupRules
{
    public class WcTeam202122 : WorldCupTeamBase
    {
        /// <summary>
        /// Division A points keyed by finishing rank, from 120 for a win down to 34 for 24th. It is
        /// virtual so a later season can replace it, and the tie breaker reads its rank 1 value to
        /// count wins.
        /// </summary>
        public virtual Dictionary<int, int> TableA { get; } = new Dictionary<int, int>()
        {
            { 1, 120 },
            { 21, 40 },
            { 2, 108 },
            { 22, 38 },
            { 3, 96 },
            { 23, 36 },
            { 4, 86 },
            { 24, 34 },
            { 5, 80 },
            { 6, 76 },
            { 7, 72 },
            { 8, 68 },
            { 9, 64 },
            { 10, 62 },
            { 11, 60 },
            { 12, 58 },
            { 13, 56 },
            { 14, 54 },
            { 15, 52 },
            { 16, 50 },
            { 17, 48 },
            { 18, 46 },
            { 19, 44 },
            { 20, 42 },
        };

        /// <summary>
        /// Division B points for ranks 1 to 16, from 72 down to 34.
        /// </summary>
        public virtual Dictionary<int, int> TableB { get; } = new Dictionary<int, int>()
        {
            { 1, 72 },
            { 2, 67 },
            { 3, 63 },
            { 4, 58 },
            { 5, 56 },
            { 6, 54 },
            { 7, 52 },
            { 8, 50 },
            { 9, 48 },
            { 10, 46 },
            { 11, 44 },
            { 12, 42 },
            { 13, 40 },
            { 14, 38 },
            { 15, 36 },
            { 16, 34 },
        };

        public override string ToString()
        {
            return "ISU World Cup 2021/2022";
        }

        protected override void CalculateStage(IDbContext dbContext, WorldCup worldCup, WorldCupStage stage)
        {
            // Loads only the competitions linked to this stage, with their results, so
            // CalculatePoints can read them. The sort handles Division A before Division B and
            // then goes by distance number.
            var sortedCompetitions = dbContext
                .Set<Competition>()
                .Include(x => x.Results)
                .Where(x => x.WorldCupStages.Any(s => s.WorldCupStageId == stage.WorldCupStageId))
                .OrderBy(x => x.DivisionDbValue)
                .ThenBy(x => x.DistanceNumber)
                .ToList();

            foreach (var competition in sortedCompetitions)
            {
                // The table is chosen for each competition, so a stage that mixes divisions scores
                // each race with its own table.
                var pointsTable = GetPointsTable(dbContext, worldCup, stage, competition);

                CalculatePoints(worldCup, stage, competition, pointsTable);
            }
        }
        
        protected override Dictionary<int, int> GetPointsTable(IDbContext dbContext, WorldCup worldCup, WorldCupStage stage, Competition competition)
        {
            // A competition with no division is scored as Division A, and any division other than
            // A or B throws.
            switch (competition.Division)
            {
                case null:
                case Divisions.Division_A:
                    return TableA;
                case Divisions.Division_B:
                    return TableB;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
        public override List<WorldCup> InitializeWorldCup(IDbContext dbContext, Season season)
        {
            var worldCupType = DbEnum.GetDbValue(EventTypes.WorldCup);
            // Cups whose Rule starts with the junior prefix are left alone and never picked up
            // here.
            var juniorRulePrefix = RuleChoice.JuniorRuleTypePrefix;

            var list = new List<WorldCup>();
            foreach (var eventCategory in EventCategories)
            {
                // Each event category gets two cups, one for men and one for women.
                var categories = new[] { Categories.Men, Categories.Women };
                foreach (var category in categories)
                {
                    var categoryValue = DbEnum.GetDbValue(category);

                    // Looks for this season's cup for the category pair and loads its stages and
                    // their competitions, so the stage matching below sees the existing
                    // assignments.
                    var worldCup = dbContext.Set<WorldCup>()
                        .Include(x => x.Stages.Select(y => y.Competitions))
                        .FirstOrDefault(x =>
                            x.EventCategory.EventCategoryId == eventCategory.EventCategoryId &&
                            x.CategoryDbValue == categoryValue && 
                            x.SeasonId == season.SeasonId && 
                            (x.Rule == null || !x.Rule.StartsWith(juniorRulePrefix))
                        );

                    // A missing cup is created and added to the context, and it is saved with
                    // everything else at the end.
                    if (worldCup == null)
                    { 
                        worldCup = new WorldCup
                        {
                            SeasonId = season.SeasonId,
                            EventCategory = eventCategory,
                            Category = category,
                        };

                        dbContext.Set<WorldCup>().Add(worldCup);
                    }

                    list.Add(worldCup);

                    // Name and Rule are rewritten on existing cups too, so Rule holds the full
                    // type name of whichever concrete class ran this last.
                    worldCup.Name = $"{this} {eventCategory.Name} {(category == Categories.Men ? "Men" : "Women")}";
                    worldCup.Rule = this.GetType().FullName;

                    // An empty distance list makes the query below match nothing. As a result,
                    // only the WC_TP category collects competitions, and only for its 8 lap and 6
                    // lap distances.
                    var wcDistances = new string[] { };
                    if (eventCategory.EventCategoryId == "WC_TP") 
                    {
                        wcDistances = new[] { "TP_8LAPS", "TP_6LAPS" };
                    }

                    // Picks the World Cup event competitions of this season and category in
                    // schedule order, so new stages are numbered in the order the races happen.
                    var competitions = dbContext.Set<Competition>()
                        .Where(x => x.Event.SeasonId == season.SeasonId &&
                                    x.Event.TypeDbValue == worldCupType &&
                                    x.CategoryDbValue == categoryValue &&
                                    wcDistances.Contains(x.Distance.DistanceId)
                        )
                        .OrderBy(x => x.ScheduleTime)
                        .ToList();

                    foreach (var competition in competitions)
                    {
                        // A competition joins the stage that already holds a race from the same
                        // event with the same distance number. For example, two races of one event
                        // that both have distance number 3 end up in one stage.
                        var stage = worldCup.Stages.FirstOrDefault(x =>
                            x.Competitions.Any(c => c.EventId == competition.EventId && c.DistanceNumber == competition.DistanceNumber)
                        );

                        if (stage == null)
                        {
                            // With no match a new stage is appended; if the cup already has two
                            // stages, this one becomes Stage 3 with number 3.
                            stage = new WorldCupStage
                            {
                                Name = $"Stage {worldCup.Stages.Count + 1}",
                                Number = worldCup.Stages.Count + 1,
                            };

                            worldCup.Stages.Add(stage);
                        }

                        stage.Competitions.Add(competition);
                    }
                }
            }

            // One save covers the new cups, the new stages and the stage links for every category.
            dbContext.SaveChanges();

            return list;
        }

        /// <summary>
        /// Compares the standing at tieIndex with earlier standings, from otherIndex down to 0, and
        /// stops at the first one whose total differs. If a tiebreaker separates the pair, it calls
        /// PromoteTie or DemoteTie; if none does, the tied standing takes the other standing's
        /// rank.
        /// </summary>
        protected override void SolveTie(List<WorldCupTeamStanding> standings, int tieIndex, int otherIndex)
        {
            while (otherIndex >= 0)
            {
                var tieStanding = standings[tieIndex];
                var otherStanding = standings[otherIndex];

                if (tieStanding.TotalPoints != otherStanding.TotalPoints)
                    return;


                // The tiebreakers run in order and stop at the first one that separates the two
                // standings.
                if (CanSolveTieOnVictories(tieStanding, otherStanding) ||
                    CanSolveTieOnHighestPoints(tieStanding, otherStanding) ||
                    CanSolveTieOnBestTime(tieStanding, otherStanding))
                {
                    otherIndex--;
                    continue;
                }

                tieStanding.Rank = otherStanding.Rank;
                otherIndex--;
            }

        }

        /// <summary>
        /// A win is a point entry equal to TableA's rank 1 value, which is 120 here and 60 from
        /// 2022/23 on. A Division B win scores less than that, so it doesn't count.
        /// </summary>
        private bool CanSolveTieOnVictories(WorldCupTeamStanding tieStanding, WorldCupTeamStanding otherStanding)
        {
            var tieVictories = tieStanding.Points.Count(x => x.Points == TableA[1]);
            var otherVictories = otherStanding.Points.Count(x => x.Points == TableA[1]);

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

        private bool CanSolveTieOnHighestPoints(WorldCupTeamStanding tieStanding, WorldCupTeamStanding otherStanding)
        {
            // Max throws on a standing that has no point entries, so both standings need at least
            // one.
            var tieHighest = tieStanding.Points.Max(x => x.Points);
            var otherHighest = otherStanding.Points.Max(x => x.Points);

            if (tieHighest > otherHighest)
            {
                PromoteTie(tieStanding, otherStanding);
                return true;
            }

            if (tieHighest < otherHighest)
            {
                DemoteTie(tieStanding, otherStanding);
                return true;
            }

            return false;
        }

        private bool CanSolveTieOnBestTime(WorldCupTeamStanding tieStanding, WorldCupTeamStanding otherStanding)
        {
            // Only finished results count, and the lower best time promotes the tied standing.
            var tieTime = tieStanding.Points.Where(x => x.Result.Status == ResultStatus.Finished).Select(x => x.Result.Time).Min();
            var otherTime = otherStanding.Points.Where(x => x.Result.Status == ResultStatus.Finished).Select(x => x.Result.Time).Min();

            if (tieTime < otherTime)
            {
                PromoteTie(tieStanding, otherStanding);
                return true;
            }

            if (tieTime > otherTime)
            {
                DemoteTie(tieStanding, otherStanding);
                return true;
            }

            return false;
        }
    }
}
