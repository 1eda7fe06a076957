/*
 * Creates or updates a season's WorldCup records for either the team or the individual event
 * categories. For each category and gender it finds or creates a cup, stamps it with the given
 * rule, loads the matching World Cup competitions in schedule order and files each one into a
 * stage. For relay and mass start, stages are first merged so that one event forms one stage.
 * Nothing reaches the database until the single SaveChanges at the end, and the tracked cups are
 * returned.
 */
using System;
using FenraTor.DAL.Abstract;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using FenraTor.DAL.Entities;

namespace FenraTor.DAL.Support.WorldCupRules;

internal static class WorldCup202627Initialization
{
    /// <summary>
    /// Each lookup reuses an existing cup, stage or competition link, so a second call for the same
    /// season adds only new links. Every matching cup is renamed and re-ruled with the rule passed
    /// in.
    /// </summary>
    internal static List<WorldCup> Initialize(IDbContext dbContext, Season season, IWorldCupRule rule, bool team)
    {
        var categories = team
            ? new[] { WorldCupEventCategory.WcTeamPursuit(), WorldCupEventCategory.WcTeamSprint(), WorldCupEventCategory.WcTeamRelay() }
            : new[] { WorldCupEventCategory.Wc500(), WorldCupEventCategory.Wc1000(), WorldCupEventCategory.Wc1500(), WorldCupEventCategory.WcLong(), WorldCupEventCategory.WcMassStart() };
        var eventType = DbEnum.GetDbValue(EventTypes.WorldCup);
        var disciplineRulePrefix = RuleChoice.JuniorRuleTypePrefix;
        var result = new List<WorldCup>();

        foreach (var eventCategory in categories)
        {
            var relay = eventCategory.EventCategoryId == "WC_TR";
            var massStart = eventCategory.EventCategoryId == "WC_MS";
            var distances = Distances(eventCategory.EventCategoryId);
            // Team relay is a mixed event, so it gets a single Mixed cup; every other category
            // gets separate Men and Women cups.
            foreach (var category in relay ? new[] { Categories.Mixed } : new[] { Categories.Men, Categories.Women })
            {
                var categoryValue = DbEnum.GetDbValue(category);
                // Cups whose Rule starts with the junior prefix are excluded, so junior cups of
                // the same season and category are never picked up here. A cup with no rule yet
                // still qualifies.
                var cup = dbContext.Set<WorldCup>()
                    .Include(x => x.Stages.Select(s => s.Competitions))
                    .FirstOrDefault(x => x.SeasonId == season.SeasonId && x.CategoryDbValue == categoryValue && x.EventCategory.EventCategoryId == eventCategory.EventCategoryId &&
                                         (x.Rule == null || !x.Rule.StartsWith(disciplineRulePrefix)));
                if (cup == null)
                {
                    cup = new WorldCup { SeasonId = season.SeasonId, EventCategory = eventCategory, Category = category };
                    dbContext.Set<WorldCup>().Add(cup);
                }

                // Name and Rule are reassigned even on an existing cup. Rule holds the full type
                // name of the rule, and the name uses the rule's ToString.
                cup.Name = $"{rule} {eventCategory.Name} {category}";
                cup.Rule = rule.GetType().FullName;
                result.Add(cup);

                var competitions = dbContext.Set<Competition>()
                    .Where(x => x.Event.SeasonId == season.SeasonId && x.Event.TypeDbValue == eventType && x.CategoryDbValue == categoryValue && distances.Contains(x.Distance.DistanceId))
                    .OrderBy(x => x.ScheduleTime)
                    .ThenBy(x => x.CompetitionId)
                    .ToList();
                // Merging runs before any new competitions are placed, so the stage lookup below
                // finds a single stage per event for these categories.
                if (relay || massStart)
                {
                    ConsolidateRounds(dbContext, cup, competitions);
                }

                foreach (var competition in competitions)
                {
                    // Relay and mass start group by event alone, so all of their rounds share one
                    // stage. Other distances also need the same distance id and DistanceNumber, so
                    // each round of an event gets its own stage.
                    var stage = cup.Stages.FirstOrDefault(x => x.Competitions.Any(c => c.EventId == competition.EventId && (relay || massStart || (c.DistanceNumber == competition.DistanceNumber && c.Distance.DistanceId == competition.Distance.DistanceId))));
                    if (stage == null)
                    {
                        stage = new WorldCupStage
                        {
                            WorldCup = cup,
                            Name = $"Stage {cup.Stages.Count + 1}",
                            Number = cup.Stages.Select(x => x.Number).DefaultIfEmpty(0).Max() + 1,
                        };
                        cup.Stages.Add(stage);
                    }

                    if (!stage.Competitions.Any(x => x.CompetitionId == competition.CompetitionId))
                    {
                        stage.Competitions.Add(competition);
                    }
                }
            }
        }

        // SaveChanges is called only here, so an exception earlier in the loop writes nothing to
        // the database.
        dbContext.SaveChanges();
        return result;
    }

    /// <summary>
    /// Merges every stage of the cup that holds competitions of the same event into the
    /// lowest-numbered one and carries over its IsFinal flag. Stages left empty are deleted
    /// together with the standings points recorded for them.
    /// </summary>
    private static void ConsolidateRounds(IDbContext dbContext, WorldCup cup, IEnumerable<Competition> competitions)
    {
        foreach (var eventId in competitions.Select(x => x.EventId).Distinct())
        {
            var stages = cup.Stages
                .Where(x => x.Competitions.Any(c => c.EventId == eventId))
                .OrderBy(x => x.Number)
                .ToList();
            // With zero or one stage for this event there is nothing to merge.
            if (stages.Count < 2)
            {
                continue;
            }

            var first = stages[0];
            foreach (var obsolete in stages.Skip(1))
            {
                // ToList copies the matches so the stage's collection can be changed while
                // iterating.
                foreach (var competition in obsolete.Competitions.Where(x => x.EventId == eventId).ToList())
                {
                    obsolete.Competitions.Remove(competition);
                    if (!first.Competitions.Contains(competition))
                    {
                        first.Competitions.Add(competition);
                    }
                }

                // If any merged stage was final, the surviving stage becomes final.
                first.IsFinal |= obsolete.IsFinal;
                // A later stage that still holds competitions of other events is kept and loses
                // only this event's competitions.
                if (obsolete.Competitions.Count == 0)
                {
                    foreach (var standing in cup.IndividualStandings)
                    {
                        // Each point is removed both from the set and from the navigation
                        // collection, so the tracked graph and the pending deletes agree.
                        foreach (var point in standing.Points.Where(x => x.StageId == obsolete.WorldCupStageId).ToList())
                        {
                            dbContext.Set<WorldCupIndividualPoint>().Remove(point);
                            standing.Points.Remove(point);
                        }
                    }

                    foreach (var standing in cup.TeamStandings)
                    {
                        foreach (var point in standing.Points.Where(x => x.StageId == obsolete.WorldCupStageId).ToList())
                        {
                            dbContext.Set<WorldCupTeamPoint>().Remove(point);
                            standing.Points.Remove(point);
                        }
                    }

                    cup.Stages.Remove(obsolete);
                    dbContext.Set<WorldCupStage>().Remove(obsolete);
                }
            }
        }
    }

    /// <summary>
    /// Maps a World Cup event category id to the distance ids it scores; an unknown id throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    private static string[] Distances(string category)
    {
        switch (category)
        {
            case "WC_500": return new[] { "ID_500" };
            case "WC_1000": return new[] { "ID_1000" };
            case "WC_1500": return new[] { "ID_1500" };
            case "WC_LONG": return new[] { "ID_3000", "ID_5000", "ID_10000" };
            case "WC_MS": return new[] { "MS_16LAPS", "MS_ELIM" };
            case "WC_TP": return new[] { "TP_6LAPS", "TP_8LAPS" };
            case "WC_TS": return new[] { "TS_3LAPS" };
            case "WC_TR": return new[] { "TR_7LAPS" };
            default: throw new ArgumentOutOfRangeException(nameof(category));
        }
    }
}
