/*
 * Checks the individual World Cup point rules by building competitions, stages and cups in memory
 * and asserting what each rule's Calculate or InitializeWorldCup leaves on the cup. The Race and
 * Cup helpers put races straight into each stage's Competitions. The tests for older rules instead
 * hand races to a MemoryDbContext and link them to a stage only from the race side. Standings are
 * read per skater through Of, which expects exactly one standing for that skater.
 */
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.DAL.Support.WorldCupRules;

namespace FenraTor.Tests.DAL;

public class WorldCup202627Tests
{
    /// <summary>
    /// Each result gets ResultId id * 100 + skater, so skater 2 in race 1 is 102. The start time is
    /// the fixed day plus id hours, so a race with a higher id is scheduled later.
    /// </summary>
    private static Competition Race(int id, Divisions division, params (int Skater, int? Rank, ResultStatus? Status, decimal? Time)[] results)
    {
        var race = new Competition { CompetitionId = id, Distance = new Distance(Distance.ID_500), Division = division, ScheduleTime = new DateTime(2026, 11, 14).AddHours(id) };
        foreach (var r in results)
            race.Results.Add(new IndividualResult { ResultId = id * 100 + r.Skater, CompetitionId = id, Competition = race, Rank = r.Rank, Status = r.Status, Time = r.Time, Competitor = new IndividualCompetitor { SkaterId = r.Skater } });
        return race;
    }

    /// <summary>
    /// Stage ids and numbers count from 1 in argument order. The first stage is returned for the
    /// tests that calculate a single stage.
    /// </summary>
    private static (WorldCup Cup, WorldCupStage Stage) Cup(params Competition[][] stages)
    {
        var cup = new WorldCup();
        for (var i = 0; i < stages.Length; i++)
        {
            var stage = new WorldCupStage { WorldCupStageId = i + 1, Number = i + 1 };
            foreach (var race in stages[i]) stage.Competitions.Add(race);
            cup.Stages.Add(stage);
        }
        return (cup, cup.Stages.First());
    }

    /// <summary>
    /// Single throws unless exactly one standing exists for the skater, so a skater who lost all
    /// points must still keep a standing.
    /// </summary>
    private static WorldCupIndividualStanding Of(WorldCup cup, int skater) => cup.IndividualStandings.Single(x => x.SkaterId == skater);

    [Fact]
    public void DivisionARaceScoresTableA1ThenContinuesOnB1WithoutBRace()
    {
        // Skater 2 is ranked 2 without finishing, skater 3 is ranked 21, and skater 4 has no rank
        // at all.
        var race = Race(1, Divisions.Division_A, (1, 1, ResultStatus.Finished, 34.5m), (2, 2, ResultStatus.DidNotFinish, null),
            (3, 21, ResultStatus.Finished, 36m), (4, null, ResultStatus.Disqualified, null));
        var (cup, stage) = Cup(new[] { race });
        var rule = new WcIndividual202627();

        rule.Calculate(new MemoryDbContext(), cup, stage, assignPrizeMoney: true);

        // The non-finisher still gets the rank-2 score of 54, and 21st place gets 20 while the
        // stage has no B race. The disqualified skater gets 0, and skater 4's rank is not checked.
        Assert.Equal(new[] { 60, 54, 20, 0 }, new[] { 1, 2, 3, 4 }.Select(x => Of(cup, x).TotalPoints));
        Assert.Equal(new int?[] { 1, 2, 3 }, new[] { 1, 2, 3 }.Select(x => Of(cup, x).Rank));
        // Prize money is set only because this call passed assignPrizeMoney: true.
        Assert.Equal(18000m, Of(cup, 1).PrizeMoney);

        // A result that loses its status loses its stage entry on recalculation.
        race.Results.Single(x => x.ResultId == 102).Status = null;
        // Recalculates the same cup and stage without the prize-money flag, so the existing
        // standings are updated in place.
        rule.Calculate(new MemoryDbContext(), cup, stage);
        Assert.Empty(Of(cup, 2).Points);
        // The standing itself remains, since Of still finds it, but with no points it gets no
        // rank.
        Assert.Null(Of(cup, 2).Rank);
    }

    [Fact]
    public void DivisionBRaceGetsBonuses_AndSkaterScoresOncePerStage()
    {
        // The B race is listed first but has the higher id, so it is scheduled after the A race.
        // Skater 1 rides both races.
        var (cup, stage) = Cup(new[]
        {
            Race(2, Divisions.Division_B, (5, 1, ResultStatus.Finished, 35m), (1, 2, ResultStatus.Finished, 35.1m)),
            Race(1, Divisions.Division_A, (1, 1, ResultStatus.Finished, 34.5m), (3, 21, ResultStatus.Finished, 36m)),
        });

        new WcIndividual202627().Calculate(new MemoryDbContext(), cup, stage);

        // Skater 1 keeps only the A win of 60, and skater 5 gets 28 for winning the B race. Skater
        // 3's 21st place now scores 0 because the stage has a B race, against 20 in the first
        // test.
        Assert.Equal(new[] { 60, 0, 28 }, new[] { 1, 3, 5 }.Select(x => Of(cup, x).TotalPoints));
        // 101 is skater 1's result in race 1, the A race, so the B result was not counted.
        Assert.Equal(101, Of(cup, 1).Points.Single().ResultId);
    }

    [Fact]
    public void JuniorDivisionIsRejected()
    {
        var (cup, stage) = Cup(new[] { Race(1, Divisions.Junior, (1, 1, ResultStatus.Finished, 34.5m)) });

        // A Junior race makes Calculate throw instead of scoring.
        Assert.Throws<ArgumentOutOfRangeException>(() => new WcIndividual202627().Calculate(new MemoryDbContext(), cup, stage));
    }

    [Fact]
    public void EqualTotalsAreSplitByVictoriesThenBestTime_ElseShared()
    {
        // In the first stage skater 1 wins and the other three share rank 2. In the second stage
        // skater 1 is 20th and the others share 14th with equal times.
        var (cup, _) = Cup(
            new[] { Race(1, Divisions.Division_A, (1, 1, ResultStatus.Finished, 34.5m), (2, 2, ResultStatus.Finished, 34.6m), (3, 2, ResultStatus.Finished, 34.7m), (4, 2, ResultStatus.Finished, 34.7m)) },
            new[] { Race(2, Divisions.Division_A, (1, 20, ResultStatus.Finished, 36m), (2, 14, ResultStatus.Finished, 35.5m), (3, 14, ResultStatus.Finished, 35.5m), (4, 14, ResultStatus.Finished, 35.5m)) });

        // No stage is passed, and the totals asserted below combine both stages.
        new WcIndividual202627().Calculate(new MemoryDbContext(), cup);

        // Every total is 81: skater 1 has 60 plus 21 for 20th, and the others have 54 plus 27 for
        // 14th.
        Assert.All(cup.IndividualStandings, x => Assert.Equal(81, x.TotalPoints));
        // Skater 1 leads on a victory, and skater 2's best time of 34.6 beats 34.7. Skaters 3 and
        // 4 have equal times in both races, so they share third.
        Assert.Equal(new int?[] { 1, 2, 3, 3 }, new[] { 1, 2, 3, 4 }.Select(x => Of(cup, x).Rank));
    }

    [Fact]
    public void Rule201516_EveryBRaceAfterATableA1RaceScoresTableB1()
    {
        var stage = new WorldCupStage { WorldCupStageId = 1, Number = 1 };
        // Person ids are id * 100 + place, so the B winners are 201 and 301. Stage.Competitions
        // stays empty, and the races reach the rule through the context.
        Competition StageRace(int id, Divisions division, int number, int skaters)
        {
            var race = new Competition { CompetitionId = id, Division = division, DistanceNumber = number, WorldCupStages = { stage } };
            for (var s = 1; s <= skaters; s++)
                race.Results.Add(new IndividualResult { Rank = s, Status = ResultStatus.Finished, Competitor = new IndividualCompetitor { Skater = new Skater { PersonId = id * 100 + s } } });
            return race;
        }
        var cup = new WorldCup();

        // A 17-skater A race with distance number 1, then two one-skater B races numbered 1 and 2.
        new WcIndividual201516().Calculate(new MemoryDbContext().With(StageRace(1, Divisions.Division_A, 1, 17),
            StageRace(2, Divisions.Division_B, 1, 1), StageRace(3, Divisions.Division_B, 2, 1)), cup, stage);

        // The second B race scores the same 25 as the first.
        Assert.Equal(new[] { 25, 25 }, new[] { 201, 301 }.Select(x => Of(cup, x).TotalPoints));
    }

    [Fact]
    public void Rules201819And201920_EleventhPlaceAtTheFinalIsNoVictory()
    {
        foreach (var rule in new WorldCupIndividualBase[] { new WcIndividual201819(), new WcIndividual201920() })
        {
            // Each pass builds fresh stages and a fresh cup, so the second rule starts without the
            // first rule's standings.
            var (regular, final) = (new WorldCupStage { WorldCupStageId = 1, Number = 1 }, new WorldCupStage { WorldCupStageId = 2, Number = 2, IsFinal = true });
            Competition StageRace(int id, WorldCupStage stage, params (int Skater, int Rank)[] results)
            {
                var race = new Competition { CompetitionId = id, Division = Divisions.Division_A, DistanceNumber = 1, WorldCupStages = { stage } };
                foreach (var r in results)
                    race.Results.Add(new IndividualResult { Rank = r.Rank, Status = ResultStatus.Finished, Competitor = new IndividualCompetitor { Skater = new Skater { PersonId = r.Skater } } });
                return race;
            }
            var cup = new WorldCup { Stages = { regular, final } };
            // Skater 1 wins a regular stage (60) and is 11th at the final (60); skater 2 wins the final (120).
            rule.Calculate(new MemoryDbContext().With(StageRace(1, regular, (1, 1), (2, 41)), StageRace(2, final, (2, 1), (1, 11))), cup);

            // One victory each, so the higher single score puts skater 2 first.
            Assert.Equal(new int?[] { 2, 1 }, new[] { 1, 2 }.Select(x => Of(cup, x).Rank));
        }
    }

    [Fact]
    public void JuniorRule202324_MassStartNonFinisherWithMoreLapsRanksAhead()
    {
        var stage = new WorldCupStage { WorldCupStageId = 1, Number = 1 };
        // The race has no division, and its results have no rank.
        var race = new Competition { CompetitionId = 1, DistanceNumber = 1, WorldCupStages = { stage } };
        // Both skaters did not finish, one after 8 laps and one after 10.
        foreach (var (skater, laps) in new[] { (1, 8), (2, 10) })
            race.Results.Add(new MassStartResult { Status = ResultStatus.DidNotFinish, Competitor = new IndividualCompetitor { SkaterId = skater }, Laps = { new Lap { Number = laps } } });
        var cup = new WorldCup { EventCategory = WorldCupEventCategory.WcMassStart() };
        // Standings know their cup, as the database's do.
        foreach (var skater in new[] { 1, 2 }) cup.IndividualStandings.Add(new WorldCupIndividualStanding { SkaterId = skater, WorldCup = cup });

        new WcJuniorIndividual202324().Calculate(new MemoryDbContext().With(race), cup, stage);

        // The skater with 10 laps gets 100 and the one with 8 laps gets 80.
        Assert.Equal(new[] { 80, 100 }, new[] { 1, 2 }.Select(x => Of(cup, x).TotalPoints));
    }

    [Fact]
    public void JuniorRule202122_OnlyTheNewLastStageStaysFinal()
    {
        // Each race sits in its own JuniorWorldCup event of season 1, the season passed below.
        // Race 2 is one day later than race 1.
        Competition JuniorRace(int id) => new()
        {
            CompetitionId = id, EventId = id, Event = new Event { EventId = id, SeasonId = 1, Type = EventTypes.JuniorWorldCup }, Category = Categories.Men,
            Division = Divisions.Junior, Distance = new Distance(Distance.ID_500), DistanceNumber = 1, ScheduleTime = new DateTime(2021, 11, id)
        };
        var (first, second) = (JuniorRace(1), JuniorRace(2));
        // The cup starts with one stage, which holds race 1 and is marked final. Race 2 exists
        // only in the context.
        var cup = new WorldCup { SeasonId = 1, Name = "World Cup Junior 500 m Men", Stages = { new WorldCupStage { Number = 1, IsFinal = true, Competitions = { first } } } };

        new WcJuniorIndividual202122().InitializeWorldCup(new MemoryDbContext().With(cup).With(first, second), new Season { SeasonId = 1 });

        // The cup now has two stages, and only the second one is final.
        Assert.Equal(new[] { false, true }, cup.Stages.Select(x => x.IsFinal));
    }

    [Fact]
    public void Junior202627_MassStartSemifinalFinisherRanksAheadOfNonFinisher()
    {
        var stage = new WorldCupStage { WorldCupStageId = 1, Number = 1 };
        // Each race is added to the stage directly. Every result gets one lap with the given
        // number and a passage time of 300.
        Competition MassStart(int number, params (int Skater, int Rank, ResultStatus Status, decimal? Time, int Laps)[] results)
        {
            var race = new Competition { CompetitionId = number, Category = Categories.Men, Division = Divisions.Junior, Distance = new Distance(Distance.MS_ELIM), DistanceNumber = number };
            foreach (var r in results)
                race.Results.Add(new MassStartResult { ResultId = number * 100 + r.Skater, Competition = race, Rank = r.Rank, Status = r.Status, Time = r.Time,
                    Competitor = new IndividualCompetitor { SkaterId = r.Skater }, Laps = { new Lap { Number = r.Laps, PassageTime = 300m } } });
            stage.Competitions.Add(race);
            return race;
        }
        MassStart(1, (1, 1, ResultStatus.Finished, 330m, 16), (2, 2, ResultStatus.Finished, 331m, 16));
        // In race 2, skater 3 finishes 16 laps ranked 4, and skater 4 stops after 12 laps ranked
        // 5.
        MassStart(2, (3, 4, ResultStatus.Finished, 400m, 16), (4, 5, ResultStatus.DidNotFinish, null, 12));
        var cup = new WorldCup { Name = "World Cup Junior Mass Start Men", EventCategory = WorldCupEventCategory.WcMassStart(), Stages = { stage } };

        new WcJunior202627().Calculate(new MemoryDbContext(), cup, stage);

        // The finisher gets 70 and the non-finisher 60. The points of race 1's skaters are not
        // checked.
        Assert.Equal(new[] { 70, 60 }, new[] { 3, 4 }.Select(x => Of(cup, x).TotalPoints));
    }
}
