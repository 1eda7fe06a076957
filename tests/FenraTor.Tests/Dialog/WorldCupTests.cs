/*
 * Tests for the world cup dialogs. One test runs the whole path from picking a rule for a season,
 * through the rule setting up the cups, to the cup's rule computing a standing. The other shows
 * the stages dialog loading a cup's stages and initializing them from the cup's rule. All data
 * lives in an in-memory context, and the app context is a Fake that only hands out that context.
 */
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.DAL.Support.WorldCupRules;
using FenraTor.Dialog.Modules.WorldCupModule.ViewModels;
using FenraTor.Tests.DAL;
using FenraTor.Infrastructure.Interfaces;
using Prism.Services.Dialogs;

namespace FenraTor.Tests.Dialog;

public class WorldCupTests
{
    [Fact]
    public void InitializedCupWithTheCurrentRuleCalculatesItsStanding()
    {
        var season = new Season { SeasonId = 1, Name = "2026/2027", Start = new DateTime(2026, 7, 1), End = new DateTime(2027, 6, 30) };
        var worldCupEvent = new Event { EventId = 1, SeasonId = 1, Season = season, Type = EventTypes.WorldCup };
        // A men's 500 m Division A race in a World Cup event of the 2026/2027 season, which gives
        // the rule a competition to attach to a cup.
        var race = new Competition
        {
            CompetitionId = 1, EventId = 1, Event = worldCupEvent, Category = Categories.Men, Division = Divisions.Division_A,
            Distance = new Distance(Distance.ID_500), ScheduleTime = new DateTime(2026, 11, 14, 12, 0, 0)
        };
        // Skater 1 finishes first in 35 s and skater 2 finishes second in 36 s.
        foreach (var (skater, rank) in new[] { (1, 1), (2, 2) })
            race.Results.Add(new IndividualResult
            {
                ResultId = skater, Competition = race, Rank = rank, Status = ResultStatus.Finished, Time = 34m + skater,
                Competitor = new IndividualCompetitor { SkaterId = skater, Skater = new Skater { PersonId = skater } }
            });
        var context = new MemoryDbContext().With(season).With(worldCupEvent).With(race);

        // As the world cup list does: the dialog picks the rule for the season, then each rule type initializes.
        var dialog = new InitializeWorldCupViewModel();
        // The dialog receives the season and event type the same way the world cup list passes
        // them when it opens the dialog.
        dialog.OnDialogOpened(new DialogParameters { { "season", season }, { "eventType", EventTypes.WorldCup } });
        Assert.Contains(typeof(WcIndividual202627), dialog.SelectedRule.Rules);
        foreach (var ruleType in dialog.SelectedRule.Rules)
            ((IWorldCupRule)Activator.CreateInstance(ruleType)).InitializeWorldCup(context, season);

        // As the standing list does: the cup's own rule calculates it.
        var cup = context.Set<WorldCup>().Single(x => x.EventCategory.EventCategoryId == WorldCupEventCategory.Wc500().EventCategoryId && x.Category == Categories.Men);
        // The initialization must link the very race object into the cup's only stage.
        Assert.Same(race, cup.Stages.Single().Competitions.Single());
        cup.GetRuleInstance().Calculate(context, cup, false);

        var standing = cup.IndividualStandings.OrderBy(x => x.Rank).ToList();
        Assert.Equal(new[] { 1, 2 }, standing.Select(x => x.SkaterId));
        // Under the 2026/27 individual rule, first and second place give 60 and 54 points.
        Assert.Equal(new[] { 60, 54 }, standing.Select(x => x.TotalPoints));
    }

    [Fact]
    public void StagesDialogShowsTheCupsStagesAndInitializesThemFromItsRule()
    {
        var season = new Season { SeasonId = 1, Name = "2026/2027", Start = new DateTime(2026, 7, 1), End = new DateTime(2027, 6, 30) };
        var first = new Event { EventId = 1, SeasonId = 1, Season = season, Type = EventTypes.WorldCup };
        var second = new Event { EventId = 2, SeasonId = 1, Season = season, Type = EventTypes.WorldCup };
        // The day of the race is 7 times its id, so race 1 is on 7 November and race 2 on 14
        // November.
        Competition Race(int id, Event worldCupEvent) => new()
        {
            CompetitionId = id, EventId = worldCupEvent.EventId, Event = worldCupEvent, Category = Categories.Men, Division = Divisions.Division_A,
            Distance = new Distance(Distance.ID_500), ScheduleTime = new DateTime(2026, 11, 7 * id, 12, 0, 0)
        };
        // The stored race already sits in stage 1, while the added race is in the second event and
        // not yet linked to any stage.
        var (stored, added) = (Race(1, first), Race(2, second));
        var cup = new WorldCup { WorldCupId = 1, SeasonId = 1, Season = season, Name = "500 m Men", Category = Categories.Men, Rule = typeof(WcIndividual202627).FullName };
        var stage = new WorldCupStage { WorldCupStageId = 1, WorldCupId = 1, WorldCup = cup, Number = 1, Name = "Stage 1" };
        stage.Competitions.Add(stored);
        cup.Stages.Add(stage);
        var context = new MemoryDbContext().With(season).With(first, second).With(stored, added).With(cup).With(stage);
        // The dialog gets its database through the app context's GetDbContext, which the Fake
        // answers with the in-memory context.
        var dialog = new WorldCupStagesViewModel(Fake.Of<IAppContext>(("GetDbContext", context)));

        dialog.LoadStages(1);
        // The dialog must show the stored stage entity itself, not a copy.
        Assert.Same(stage, dialog._stages.Single().Entity);

        dialog.InitializeStagesCommand.Execute();
        // After initializing, each stage holds one race, with the earlier stored race first and
        // the added race second.
        Assert.Equal(new[] { stored, added }, dialog._stages.Select(x => x.Entity.Competitions.Single()));
    }
}
