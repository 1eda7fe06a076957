/*
 * Scores and sets up the junior and neo-senior individual World Cups for a season.
 * InitializeWorldCup creates or updates one WorldCup per event category, level and gender, then
 * groups that season's matching competitions into numbered stages and marks the last stage final.
 * CalculateStage then scores each stage's competitions through the base class's CalculatePoints.
 * It uses TableA2 for the final stage and TableA1 for the others. SolveTie separates equal totals
 * by victories, then highest single score, then best finished time.
 */
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;

namespace FenraTor.DAL.Support.WorldCupRules
{
    /// <summary>
    /// InitializeWorldCup stores this class's full type name in each WorldCup's Rule, which ties
    /// the saved World Cup to this scoring rule.
    /// </summary>
    public class WcJuniorIndividual202122 : WorldCupIndividualBase
    {
        public override string ToString()
        {
            return "Junior WorldCup Rule 2020/2021";
        }

        public override Dictionary<int, decimal> PrizeMoneyTable { get; } = new Dictionary<int, decimal>();

        /// <summary>
        /// Maps a finishing position to points for non-final stages, covering positions 1 to 24;
        /// for example, 5th place earns 50 points.
        /// </summary>
        public virtual Dictionary<int, int> TableA1 { get; } = new Dictionary<int, int>
        {
            {1, 100},
            {2, 80},
            {3, 70},
            {4, 60},
            {5, 50},
            {6, 44},
            {7, 40},
            {8, 36},
            {9, 32},
            {10, 28},
            {11, 24},
            {12, 20},
            {13, 18},
            {14, 16},
            {15, 14},
            {16, 12},
            {17, 10},
            {18, 8},
            {19, 6},
            {20, 5},
            {21, 4},
            {22, 3},
            {23, 2},
            {24, 1}
        };

        /// <summary>
        /// Points for the final stage, roughly one and a half times TableA1 at the top positions,
        /// so 2nd earns 120 here against 80 in TableA1.
        /// </summary>
        public virtual Dictionary<int, int> TableA2 { get; } = new Dictionary<int, int>
        {
            {1, 150},
            {2, 120},
            {3, 105},
            {4, 90},
            {5, 75},
            {6, 67},
            {7, 60},
            {8, 54},
            {9, 48},
            {10, 42},
            {11, 36},
            {12, 31},
            {13, 27},
            {14, 24},
            {15, 21},
            {16, 18},
            {17, 15},
            {18, 12},
            {19, 9},
            {20, 6},
            {21, 4},
            {22, 3},
            {23, 2},
            {24, 1}
        };

        protected override void CalculateStage(IDbContext dbContext, WorldCup worldCup, WorldCupStage stage)
        {
            // Loads each competition linked to this stage with its results eager-loaded, ordered
            // by division and then distance number. ToList runs the query once, so the loop works
            // over an in-memory list.
            foreach (var competition in dbContext.Set<Competition>().Include(x => x.Results)
                                                 .Where(x => x.WorldCupStages.Any(y => y.WorldCupStageId ==stage.WorldCupStageId))
                                                 .OrderBy(x => x.DivisionDbValue)
                                                 .ThenBy(x => x.DistanceNumber)
                                                 .ToList())
            {
                if (stage.IsFinal) CalculatePoints(worldCup, stage, competition, TableA2);
                else CalculatePoints(worldCup, stage, competition, TableA1);
            }
        }

        /// <summary>
        /// Walks upward from otherIndex toward the top of the list, comparing the standing at
        /// tieIndex with each earlier standing. For example, with tieIndex 5, totals of 300 at
        /// indexes 3, 4 and 5, and 310 at index 2, it checks indexes 4 and 3 and then stops at 2.
        /// </summary>
        protected override void SolveTie(List<WorldCupIndividualStanding> standings, int tieIndex, int otherIndex)
        {
            while (otherIndex >= 0)
            {
                var tieStanding = standings[tieIndex];
                var otherStanding = standings[otherIndex];

                // This stops the walk at the first different total, so it assumes the standings
                // are sorted by total with equal totals next to each other.
                if (tieStanding.TotalPoints != otherStanding.TotalPoints) return;

                // The criteria are tried in order and short-circuit: the first one that finds a
                // difference hands the pair to PromoteTie or DemoteTie, and the later ones are not
                // checked.
                if (!CanSolveTieOnVictories(tieStanding, otherStanding) &&
                    !CanSolveTieOnHighestPoints(tieStanding, otherStanding) &&
                    !CanSolveTieOnBestTime(tieStanding, otherStanding))
                {
                    // None of the three criteria separates the pair, so the tied standing takes
                    // the other standing's rank.
                    tieStanding.Rank = otherStanding.Rank;
                }

                otherIndex -= 1;
            }
        }

        /// <summary>
        /// Each event category yields four World Cups: Junior and Neo-Senior, each for men and
        /// women. The returned list holds them in loop order.
        /// </summary>
        public override List<WorldCup> InitializeWorldCup(IDbContext dbContext, Season season)
        {
            var juniorWcType = DbEnum.GetDbValue(EventTypes.JuniorWorldCup);

            var list = new List<WorldCup>();

            foreach (var eventCategory in EventCategories)
            {
                foreach (var level in new []{ Divisions.Junior, Divisions.NeoSenior})
                {
                    var levelString = level == Divisions.Junior ? "Junior" : "Neo-Senior";
                    var levelDbValue = DbEnum.GetDbValue(level);

                    foreach (var category in new[] { Categories.Men, Categories.Women })
                    {
                        var categoryDbValue = DbEnum.GetDbValue(category);

                        var wc = dbContext.Set<WorldCup>().Include(x => x.Stages.Select(y => y.Competitions))
                                          .FirstOrDefault(x => x.SeasonId == season.SeasonId &&
                                                               x.EventCategory.EventCategoryId == eventCategory.EventCategoryId &&
                                                               x.CategoryDbValue == categoryDbValue &&
                                                               x.Name.Contains(levelString));

                        if (wc == null)
                        {
                            wc = new WorldCup
                            {
                                SeasonId = season.SeasonId,
                                EventCategory = eventCategory,
                                Category = category
                            };
                            dbContext.Set<WorldCup>().Add(wc);
                        }

                        list.Add(wc);

                        // Name and Rule are reassigned on every run, for existing and new World
                        // Cups alike.
                        wc.Name = $"World Cup {levelString} {eventCategory.Name} {(category == Categories.Men ? "Men" : "Women")}";
                        wc.Rule = GetType().FullName;

                        var wcDistance = string.Empty;
                        // Maps the World Cup event category ID to the distance ID of the
                        // competitions that count toward it.
                        switch (eventCategory.EventCategoryId)
                        {
                            case "WC_500":
                                wcDistance = "ID_500";
                                break;

                            case "WC_1000":
                                wcDistance = "ID_1000";
                                break;

                            case "WC_1500":
                                wcDistance = "ID_1500";
                                break;

                            case "WC_LONG":
                                wcDistance = "ID_3000";
                                break;

                            case "WC_MS":
                                wcDistance = "MS_10LAPS";
                                break;
                        }

                        // Only competitions in events of the junior World Cup type are taken, in
                        // schedule order, so new stages are numbered in the order the competitions
                        // are held.
                        foreach (var competition in dbContext.Set<Competition>().Where(x => x.Event.SeasonId == season.SeasonId &&
                                                                                            x.Event.TypeDbValue == juniorWcType &&
                                                                                            x.CategoryDbValue == categoryDbValue &&
                                                                                            x.DivisionDbValue == levelDbValue &&
                                                                                            x.Distance.DistanceId == wcDistance)
                                                     .OrderBy(x => x.ScheduleTime))
                        {
                            // A competition joins an existing stage when that stage already holds
                            // a competition with the same event and distance number. Rerunning on
                            // a saved World Cup therefore reuses its stages instead of adding new
                            // ones.
                            var stage = wc.Stages.FirstOrDefault(x => x.Competitions
                                                                      .Any(c => c.EventId == competition.EventId &&
                                                                                c.DistanceNumber == competition.DistanceNumber));
                            if (stage == null)
                            {
                                // New stages are numbered after the current count; with two stages
                                // already present, this one becomes "Stage 3" with Number 3.
                                stage = new WorldCupStage
                                {
                                    Name = $"Stage {wc.Stages.Count + 1}",
                                    Number = wc.Stages.Count + 1
                                };
                                wc.Stages.Add(stage);
                            }

                            stage.Competitions.Add(competition);
                        }

                        if (wc.Stages.Any())
                        {
                            // The last stage in the collection is marked final. Every stage is
                            // reset first, so only the last stage stays marked final.
                            foreach (var s in wc.Stages) s.IsFinal = false;
                            wc.Stages.Last().IsFinal = true;
                        }

                    }
                }
            }
            // One SaveChanges call at the end stores every World Cup, stage and competition link
            // created or changed above.
            dbContext.SaveChanges();

            return list;
        }

        protected bool CanSolveTieOnVictories(WorldCupIndividualStanding tieStanding, WorldCupIndividualStanding otherStanding)
        {
            // A victory is any points entry equal to the first-place value of either table, 100 or
            // 150, so wins in final and non-final stages both count.
            var victories = tieStanding.Points.Count(x => x.Points == TableA1[1] || x.Points == TableA2[1]);
            var victories1 = otherStanding.Points.Count(x => x.Points == TableA1[1] || x.Points == TableA2[1]);

            if (victories > victories1)
            {
                PromoteTie(tieStanding, otherStanding);
                return true;
            }

            if (victories < victories1)
            {
                DemoteTie(tieStanding, otherStanding);
                return true;
            }

            return false;
        }

        protected bool CanSolveTieOnHighestPoints(WorldCupIndividualStanding tieStanding, WorldCupIndividualStanding otherStanding)
        {
            // Compares each skater's single best stage score; the higher maximum wins the tie.
            var maxPoints = tieStanding.Points.Max(x => x.Points);
            var maxPoints1 = otherStanding.Points.Max(x => x.Points);

            if (maxPoints > maxPoints1)
            {
                PromoteTie(tieStanding, otherStanding);
                return true;
            }

            if (maxPoints < maxPoints1)
            {
                DemoteTie(tieStanding, otherStanding);
                return true;
            }

            return false;
        }

        protected bool CanSolveTieOnBestTime(WorldCupIndividualStanding tieStanding, WorldCupIndividualStanding otherStanding)
        {
            // Only finished results count toward best time, and a lower time wins the tie, so the
            // comparisons are the reverse of the two methods above.
            var bestTime = tieStanding.Points.Where(x => x.Result.Status == ResultStatus.Finished).Min(x => x.Result.Time);
            var bestTime1 = otherStanding.Points.Where(x => x.Result.Status == ResultStatus.Finished).Min(x => x.Result.Time);

            if (bestTime < bestTime1)
            {
                PromoteTie(tieStanding, otherStanding);
                return true;
            }

            if (bestTime > bestTime1)
            {
                DemoteTie(tieStanding, otherStanding);
                return true;
            }

            return false;
        }
    }
}
