using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.DAL.Support.WorldCupRules;

namespace FenraTor.Tests.DAL;

public class WorldCup202627Tests
{
    private static Competition Race(int id, Divisions division, params (int Skater, int? Rank, ResultStatus? Status, decimal? Time)[] results)
    {
        var race = new Competition { CompetitionId = id, Distance = new Distance(Distance.ID_500), Division = division, ScheduleTime = new DateTime(2026, 11, 14).AddHours(id) };
        foreach (var r in results)
            race.Results.Add(new IndividualResult { ResultId = id * 100 + r.Skater, CompetitionId = id, Competition = race, Rank = r.Rank, Status = r.Status, Time = r.Time, Competitor = new IndividualCompetitor { SkaterId = r.Skater } });
        return race;
    }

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

    private static WorldCupIndividualStanding Of(WorldCup cup, int skater) => cup.IndividualStandings.Single(x => x.SkaterId == skater);

    [Fact]
    public void DivisionARaceScoresTableA1ThenContinuesOnB1WithoutBRace()
    {
        var race = Race(1, Divisions.Division_A, (1, 1, ResultStatus.Finished, 34.5m), (2, 2, ResultStatus.DidNotFinish, null),
            (3, 21, ResultStatus.Finished, 36m), (4, null, ResultStatus.Disqualified, null));
        var (cup, stage) = Cup(new[] { race });
        var rule = new WcIndividual202627();

        rule.Calculate(new MemoryDbContext(), cup, stage, assignPrizeMoney: true);

        Assert.Equal(new[] { 60, 54, 20, 0 }, new[] { 1, 2, 3, 4 }.Select(x => Of(cup, x).TotalPoints));
        Assert.Equal(new int?[] { 1, 2, 3 }, new[] { 1, 2, 3 }.Select(x => Of(cup, x).Rank));
        Assert.Equal(18000m, Of(cup, 1).PrizeMoney);

        // A result that loses its status loses its stage entry on recalculation.
        race.Results.Single(x => x.ResultId == 102).Status = null;
        rule.Calculate(new MemoryDbContext(), cup, stage);
        Assert.Empty(Of(cup, 2).Points);
        Assert.Null(Of(cup, 2).Rank);
    }

    [Fact]
    public void DivisionBRaceGetsBonuses_AndSkaterScoresOncePerStage()
    {
        var (cup, stage) = Cup(new[]
        {
            Race(2, Divisions.Division_B, (5, 1, ResultStatus.Finished, 35m), (1, 2, ResultStatus.Finished, 35.1m)),
            Race(1, Divisions.Division_A, (1, 1, ResultStatus.Finished, 34.5m), (3, 21, ResultStatus.Finished, 36m)),
        });

        new WcIndividual202627().Calculate(new MemoryDbContext(), cup, stage);

        Assert.Equal(new[] { 60, 0, 28 }, new[] { 1, 3, 5 }.Select(x => Of(cup, x).TotalPoints));
        Assert.Equal(101, Of(cup, 1).Points.Single().ResultId);
    }

    [Fact]
    public void JuniorDivisionIsRejected()
    {
        var (cup, stage) = Cup(new[] { Race(1, Divisions.Junior, (1, 1, ResultStatus.Finished, 34.5m)) });

        Assert.Throws<ArgumentOutOfRangeException>(() => new WcIndividual202627().Calculate(new MemoryDbContext(), cup, stage));
    }

    [Fact]
    public void EqualTotalsAreSplitByVictoriesThenBestTime_ElseShared()
    {
        var (cup, _) = Cup(
            new[] { Race(1, Divisions.Division_A, (1, 1, ResultStatus.Finished, 34.5m), (2, 2, ResultStatus.Finished, 34.6m), (3, 2, ResultStatus.Finished, 34.7m), (4, 2, ResultStatus.Finished, 34.7m)) },
            new[] { Race(2, Divisions.Division_A, (1, 20, ResultStatus.Finished, 36m), (2, 14, ResultStatus.Finished, 35.5m), (3, 14, ResultStatus.Finished, 35.5m), (4, 14, ResultStatus.Finished, 35.5m)) });

        new WcIndividual202627().Calculate(new MemoryDbContext(), cup);

        Assert.All(cup.IndividualStandings, x => Assert.Equal(81, x.TotalPoints));
        Assert.Equal(new int?[] { 1, 2, 3, 3 }, new[] { 1, 2, 3, 4 }.Select(x => Of(cup, x).Rank));
    }
}
