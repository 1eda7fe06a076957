/*
 * Tests the shared ranking of result lists. Equal times share a rank, the gap to the leader is cut
 * rather than rounded, and finishers rank before non-finishers. Other statuses lose their rank,
 * and mass-start results with sprint points rank before those without.
 */
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;

namespace FenraTor.Tests.DAL;

public class RankResultsTests
{
    private static IndividualResult R(ResultStatus? status, decimal? time, int? rank = null) =>
        new() { Status = status, Time = time, Rank = rank };

    [Fact]
    public void EqualTimesShareRank_AndGapIsTruncatedFromTheLeader()
    {
        var results = new List<IndividualResult> { R(ResultStatus.Finished, 41.239m), R(ResultStatus.Finished, 40.991m), R(ResultStatus.Finished, 40.991m) };

        BaseResultEntity.RankResults(results);

        // The two times of 40.991 share rank 1, and the next skater gets rank 3, not 2.
        Assert.Equal(new int?[] { 3, 1, 1 }, results.Select(x => x.Rank));
        // 41.239 − 40.991 = 0.248, cut to 0.24 rather than rounded to 0.25.
        Assert.Equal(0.24m, results[0].TimeBehind);
        Assert.Equal(0m, results[2].TimeBehind);
    }

    [Fact]
    public void NonFinishersRankAfterFinishers_AndOtherStatusesLoseTheirRank()
    {
        var results = new List<IndividualResult>
        {
            R(ResultStatus.DidNotFinish, 35.00m), R(ResultStatus.Finished, 40.00m), R(ResultStatus.DidNotFinish, null),
            R(ResultStatus.Disqualified, 39.00m, 1), R(ResultStatus.DidNotStart, null, 2), R(null, null, 3),
        };

        BaseResultEntity.RankResults(results);

        // Only the finisher and the two skaters who did not finish get ranks; the earlier ranks 1,
        // 2 and 3 on the disqualified, did-not-start and null-status results are cleared.
        Assert.Equal(new int?[] { 3, 1, 2, null, null, null }, results.Select(x => x.Rank));
        Assert.Null(results[2].TimeBehind);
    }

    [Fact]
    public void MassStart_SkaterWithoutSprintPointsRanksAfterOneWithPoints()
    {
        var results = new List<MassStartResult>
        {
            new() { Status = ResultStatus.Finished, Time = 300.00m, SprintPoints = 5 },
            new() { Status = ResultStatus.Finished, Time = 299.00m, SprintPoints = null },
        };

        MassStartResult.RankMassStartResults(results);

        // Sprint points outweigh time: 5 points at 300.00 ranks ahead of no points at 299.00.
        Assert.Equal(new int?[] { 1, 2 }, results.Select(x => x.Rank));
    }
}
