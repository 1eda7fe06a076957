/*
 * Tests the championship rules that turn stage results into standings. Each stage points at one
 * competition of a given distance, and the results sit in an in-memory context. The default rule
 * sums times scaled to 500 m and ranks the lowest total first. The fastest-time rule sums the best
 * time per distance. A rule's precision cuts the time before scaling.
 */
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.DAL.Support.ChampionshipRules;

namespace FenraTor.Tests.DAL;

public class ChampionshipRuleTests
{
    /// <summary>
    /// ResultId is competition * 100 + competitor, so ids stay unique; for example, competition 2,
    /// competitor 3 gives 203.
    /// </summary>
    private static IndividualResult R(int competition, int competitor, ResultStatus status, decimal? time) =>
        new() { ResultId = competition * 100 + competitor, CompetitionId = competition, CompetitorId = competitor, Status = status, Time = time };

    private static Championship Championship(params string[] distances)
    {
        var championship = new Championship();
        // Stage i gets Number i, CompetitionId i and stage id 10 + i, so a result's CompetitionId
        // selects its stage.
        for (var i = 1; i <= distances.Length; i++)
            championship.Stages.Add(new ChampionshipStage { ChampionshipStageId = 10 + i, Number = i, CompetitionId = i, Competition = new Competition { CompetitionId = i, Distance = new Distance(distances[i - 1]) } });
        return championship;
    }

    private static Standing Of(Championship championship, int competitor) => championship.Standings.Single(x => x.CompetitorId == competitor);

    [Fact]
    public void AllroundPointsAreRankedLowestFirst_TiesGoToTheFasterLastDistance()
    {
        var championship = Championship(Distance.ID_500, Distance.ID_1500);
        var context = new MemoryDbContext().With(
            R(1, 1, ResultStatus.Finished, 38.50m), R(2, 1, ResultStatus.Finished, 112.50m),
            R(1, 2, ResultStatus.Finished, 39.00m), R(2, 2, ResultStatus.Finished, 111.00m),
            R(1, 3, ResultStatus.Finished, 38.00m), R(2, 3, ResultStatus.Finished, 115.50m),
            R(1, 4, ResultStatus.Finished, 37.00m), R(2, 4, ResultStatus.DidNotFinish, null),
            R(1, 5, ResultStatus.DidNotStart, null), R(2, 5, ResultStatus.Finished, 110.00m));

        new DefaultChampionshipRule().Calculate(context, championship);

        // Each total is the sum of the times scaled to 500 m. Skater 1: 38.50 + 112.50 / 3 = 76.
        // Skater 2: 39.00 + 37.00 = 76. Skater 3: 38.00 + 38.50 = 76.5. Skater 4 only has the 500
        // m (37). Skater 5 did not start and scores 0.
        Assert.Equal(new decimal?[] { 76m, 76m, 76.5m, 37m, 0m }, new[] { 1, 2, 3, 4, 5 }.Select(x => Of(championship, x).TotalPoints));
        // Skaters 1 and 2 tie on 76, and skater 2 leads with the faster 1500 m (111.00 against
        // 112.50). Skater 4 ranks behind skater 3 despite a lower total because a distance is
        // missing, and skater 5 gets no rank.
        Assert.Equal(new int?[] { 2, 1, 3, 4, null }, new[] { 1, 2, 3, 4, 5 }.Select(x => Of(championship, x).Rank));
        // 76.5 minus the leader's 76.
        Assert.Equal(0.5m, Of(championship, 3).PointsBehind);
        // A skater who did not start is not scored on later distances.
        Assert.Single(Of(championship, 5).Points);
        Assert.Equal(ResultStatus.DidNotFinish, Of(championship, 4).Status);
    }

    [Fact]
    public void FastestTimeRanksFewerFinishedDistancesLast_ThenTheLowerTotalOfBestTimes()
    {
        var championship = Championship(Distance.ID_500, Distance.ID_500, Distance.ID_1000);
        var context = new MemoryDbContext().With(
            R(1, 1, ResultStatus.Finished, 38.10m), R(2, 1, ResultStatus.Finished, 37.90m), R(3, 1, ResultStatus.Finished, 75.00m),
            R(1, 2, ResultStatus.Finished, 37.80m), R(2, 2, ResultStatus.Finished, 38.20m), R(3, 2, ResultStatus.Finished, 75.50m),
            R(1, 3, ResultStatus.Finished, 37.50m), R(2, 3, ResultStatus.Finished, 37.60m), R(3, 3, ResultStatus.DidNotStart, null));

        new FastestTimeChampionshipRule().Calculate(context, championship);

        // Skater 1: best 500 m 37.90 + 75.00 = 112.9. Skater 2: 37.80 + 75.50 = 113.3. Skater 3
        // has only 37.50 and ranks last despite the lowest total, because one distance was not
        // finished.
        Assert.Equal(new decimal?[] { 112.9m, 113.3m, 37.5m }, new[] { 1, 2, 3 }.Select(x => Of(championship, x).TotalPoints));
        Assert.Equal(new int?[] { 1, 2, 3 }, new[] { 1, 2, 3 }.Select(x => Of(championship, x).Rank));
    }

    [Theory]
    [InlineData(typeof(DefaultChampionshipRule), "38.5")]
    [InlineData(typeof(SingleDistanceChampionshipRule), "38.509")]
    public void RulePrecisionCutsTheTimeBeforeScaling(Type rule, string expected)
    {
        var championship = Championship(Distance.ID_500);

        ((IChampionshipRule)Activator.CreateInstance(rule)).Calculate(new MemoryDbContext().With(R(1, 1, ResultStatus.Finished, 38.509m)), championship);

        // The time 38.509 becomes 38.5 under the default rule, which truncates to hundredths
        // rather than rounding to 38.51, while the single-distance rule keeps the thousandths.
        Assert.Equal(decimal.Parse(expected, System.Globalization.CultureInfo.InvariantCulture), Of(championship, 1).TotalPoints);
    }
}
