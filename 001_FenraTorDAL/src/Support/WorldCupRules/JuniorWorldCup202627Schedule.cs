using System.Data.Entity;
using System.Linq.Expressions;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;

namespace FenraTor.DAL.Support.WorldCupRules;

/// <summary>This is how the 2026-27 World Cup Junior/Neo-Senior schedule are initialized.
///
/// Each division gets one cup per gender and event category. The division is determined by
/// <see cref="Competition.Division"/>, and only races of junior World Cup events are included.</summary>
internal static class JuniorWorldCup202627Schedule
{
    private static readonly DateTime FinalStart = new (2027, 2, 6);
    private static readonly DateTime FinalEnd = new (2027, 2, 7);
    private static readonly Categories[] Genders = [Categories.Men, Categories.Women];

    internal static string RuleName => typeof(WcJunior202627).FullName!;

    /// <summary>Determines the division of a World Cup Junior or World Cup Neo-Senior, either from its
    /// <see cref="WorldCup.Name"/> prefix or from its races.</summary>
    /// <returns>The division, or <see langword="null"/> for other cups.</returns>
    internal static Divisions? Division(WorldCup cup)
    {
        if (cup.Name?.StartsWith(Prefix(Divisions.Junior), StringComparison.Ordinal) == true) return Divisions.Junior;
        if (cup.Name?.StartsWith(Prefix(Divisions.NeoSenior), StringComparison.Ordinal) == true) return Divisions.NeoSenior;
        List<Divisions?> divisions = cup.Stages
            .SelectMany(x => x.Competitions)
            .Select(x => x.Division)
            .Where(x => x is Divisions.Junior or Divisions.NeoSenior)
            .Distinct()
            .ToList();
        // Races of both divisions, or of neither, leave the division undecided.
        return divisions.Count == 1 ? divisions[0] : null;
    }

    /// <summary>
    /// The trailing space separates the prefix from the category, and names are matched on it
    /// exactly and case-sensitively.
    /// </summary>
    private static string Prefix(Divisions division) => division == Divisions.Junior ? "World Cup Junior " : "World Cup Neo-Senior ";

    /// <summary>Creates any missing World Cup Junior or World Cup Neo-Senior cups for the given
    /// <see cref="Season"/>, assigns this rule to them, assigns the season's junior World Cup races to their stages,
    /// removes other races from existing stages and saves the changes.</summary>
    /// <returns>The World Cup Juniors and World Cup Neo-Seniors that were initialized (including the ones that were not
    /// changed).</returns>
    internal static List<WorldCup> Initialize(IDbContext dbContext, Season season)
    {
        string juniorEvent = EventTypes.JuniorWorldCup.GetDbValue();

        List<WorldCup> cups = dbContext.Set<WorldCup>()
            .Include(x => x.Stages.Select(s => s.Competitions))
            .Where(x => x.SeasonId == season.SeasonId)
            .ToList();

        List<Competition> races = dbContext.Set<Competition>()
            .Include(x => x.Event)
            .Where(x => x.Event.SeasonId == season.SeasonId && x.Event.TypeDbValue == juniorEvent)
            .OrderBy(x => x.Event.Start)
            .ThenBy(x => x.ScheduleTime)
            .ThenBy(x => x.CompetitionId)
            .ToList();

        List<WorldCup> result = [];
        foreach (Divisions division in new[] { Divisions.Junior, Divisions.NeoSenior })
        {
            foreach (Categories gender in Genders)
            {
                foreach (WorldCupEventCategory category in new[]
                {
                    WorldCupEventCategory.Wc500(), WorldCupEventCategory.Wc1000(), WorldCupEventCategory.Wc1500(),
                    WorldCupEventCategory.WcLong(), WorldCupEventCategory.WcMassStart(), WorldCupEventCategory.WcTeamPursuit(),
                })
                {
                    string prefix = Prefix(division);
                    // Besides cups already on this rule, cups on the older junior individual rule
                    // are taken over, so rerunning does not create duplicates.
                    WorldCup? cup = cups.FirstOrDefault(x => x is { Category: { } c } &&
                        c == gender && Equals(x.EventCategory, category) &&
                        (x.Rule == RuleName || x.GetRuleInstance() is WcJuniorIndividual202122) &&
                        Division(x) == division);
                    if (cup is null)
                    {
                        cup = dbContext.Set<WorldCup>().Add(new WorldCup
                        {
                            SeasonId = season.SeasonId,
                            Category = gender,
                            EventCategory = category,
                        });
                        // The team pursuit cup is named "Team", e.g. "World Cup Junior Team Men".
                        string add = category.EventCategoryId == "WC_TP" ? "Team" : category.Name;
                        cup.Name = $"{prefix}{add} {gender}";
                    }

                    // Existing cups are switched to this rule as well, and stay in the result even
                    // if nothing else changes.
                    cup.Rule = RuleName;
                    result.Add(cup);
                    InitializeStages(dbContext, cup, races.Where(x => Matches(cup, x)));
                }
            }
        }

        // Nothing is saved until every division, gender and category has been processed, so a
        // failure leaves the whole season unchanged.
        dbContext.SaveChanges();
        return result;
    }

    /// <returns>Whether <paramref name="race"/> belongs to the World Cup <paramref name="cup"/> for this schedule.</returns>
    internal static bool Matches(WorldCup cup, Competition race)
    {
        if (race.Division is not (Divisions.Junior or Divisions.NeoSenior) || race.Division != Division(cup)) return false;
        // A race without a loaded event passes this check and is judged on division, category and
        // distance only.
        if (race.Event is { } e && (e.SeasonId != cup.SeasonId || e.Type != EventTypes.JuniorWorldCup)) return false;

        string distance = race.Distance.DistanceId;
        // The mixed relay has no gender of its own, so it counts for the team cup of both men and
        // women.
        if (distance == "TR_7LAPS") return cup.EventCategory.EventCategoryId == "WC_TP" && race.Category == Categories.Mixed && Genders.Contains(cup.Category);
        if (race.Category != cup.Category) return false;
        return cup.EventCategory.EventCategoryId switch
        {
            "WC_500" => distance == "ID_500",
            "WC_1000" => distance == "ID_1000",
            "WC_1500" => distance == "ID_1500",
            "WC_LONG" => distance == "ID_3000",
            "WC_MS" => distance == "MS_ELIM",
            "WC_TP" => distance is "TP_8LAPS" or "TP_6LAPS" or "TS_3LAPS",
            _ => false,
        };
    }

    /// <summary>Key used to group the races of one distance at one event on one stage.</summary>
    private static (int EventId, string DistanceId, int? DistanceNumber) StageKey(Competition race)
    {
        // Mass start and the mixed relay ignore the distance number, so both of their races at one
        // event share a stage, while other distances raced twice at one event get separate stages.
        int? distanceNumber = race.Distance.DistanceId is "MS_ELIM" or "TR_7LAPS" ? null : race.DistanceNumber;
        return (race.EventId, race.Distance.DistanceId, distanceNumber);
    }

    private static void InitializeStages(IDbContext dbContext, WorldCup cup, IEnumerable<Competition> races)
    {
        List<WorldCupStage> stages = cup.Stages.OrderBy(x => x.Number).ToList();
        // Taken before new races are added, so stages created below are never removed in the
        // cleanup.
        List<WorldCupStage> existing = stages.Where(x => x.Competitions.Count > 0).ToList();
        HashSet<WorldCupStage> assigned = [];
        // New stages continue after the highest existing number, e.g. stages 1 and 3 give 4; with
        // no stages, numbering starts at 1.
        int next = stages.Select(x => x.Number).DefaultIfEmpty(0).Max() + 1;
        // Races arrive ordered by event start, schedule time and id, so new stages are numbered in
        // calendar order. Each group reuses the first stage that already holds a race with the
        // same key and has not been used for another group in this run.
        foreach (IGrouping<(int EventId, string DistanceId, int? DistanceNumber), Competition> group in races.GroupBy(StageKey))
        {
            List<WorldCupStage> candidates = stages.Where(x => x.Competitions.Any(c => StageKey(c) == group.Key)).ToList();
            WorldCupStage? stage = candidates.FirstOrDefault(x => !assigned.Contains(x));
            if (stage is null)
            {
                stage = new WorldCupStage { WorldCup = cup, Number = next, Name = $"Stage {next}" };
                next++;
                cup.Stages.Add(stage);
            }

            assigned.Add(stage);
            foreach (Competition race in group)
            {
                foreach (WorldCupStage other in candidates.Where(x => x != stage))
                {
                    // A race moved off another stage carries that stage's final flag with it, so a
                    // manually marked final is not lost.
                    if (other.Competitions.Remove(race)) stage.IsFinal |= other.IsFinal;
                }

                if (!stage.Competitions.Contains(race)) stage.Competitions.Add(race);
            }

            Event e = group.First().Event;
            // A stage is final when its event overlaps the final weekend of 6-7 February 2027 by
            // date; the flag is only ever raised here, never cleared.
            stage.IsFinal |= e.Start.Date <= FinalEnd && e.End.Date >= FinalStart;
        }

        // Remove races (and stages) that are not part of the schedule.
        foreach (WorldCupStage stage in existing)
        {
            foreach (Competition race in stage.Competitions.Where(x => !Matches(cup, x)).ToList())
                stage.Competitions.Remove(race);

            // A stage that still holds races is kept; an emptied stage is deleted together with
            // its individual and team points.
            if (stage.Competitions.Count > 0) continue;

            if (stage.IndividualPoints.Count > 0) dbContext.Set<WorldCupIndividualPoint>().RemoveRange(stage.IndividualPoints.ToList());
            if (stage.TeamPoints.Count > 0) dbContext.Set<WorldCupTeamPoint>().RemoveRange(stage.TeamPoints.ToList());
            dbContext.Set<WorldCupStage>().Remove(stage);
            cup.Stages.Remove(stage);
        }
    }
}
