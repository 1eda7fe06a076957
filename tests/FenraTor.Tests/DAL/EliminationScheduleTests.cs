/*
 * Tests the elimination schedule helpers. The tests check the skater count left after each round,
 * validation that reports one message per broken rule, the handling of null rounds, and the check
 * of the starting count against the start list.
 */
using FenraTor.DAL.Entities;
using FenraTor.DAL.Support.Elimination;

namespace FenraTor.Tests.DAL;

public class EliminationScheduleTests
{
    // Each round is three numbers: sequence, elimination lap, planned elimination count.
    private static List<IEliminationRoundDefinition> Rounds(params int[] values) =>
        values.Chunk(3).Select(x => (IEliminationRoundDefinition)new CompetitionEliminationRound
            { Sequence = x[0], EliminationLap = x[1], PlannedEliminationCount = x[2] }).ToList();

    [Fact]
    public void ScheduleLeavingTheFinalistsIsValid_AndTargetsFollowSequence()
    {
        // The rounds are listed out of sequence order: sequence 2 first, then 1, then 3.
        var rounds = Rounds(2, 10, 3, 1, 5, 2, 3, 15, 5);

        // GetTargetAfter follows Sequence, not list order: after sequence 1, 20 − 2 = 18 remain;
        // after sequence 2, 18 − 3 = 15 remain.
        Assert.Equal(18, EliminationSchedule.GetTargetAfter(20, rounds, 1));
        Assert.Equal(15, EliminationSchedule.GetTargetAfter(20, rounds, 2));
        // 20 − 2 − 3 − 5 = 10 equals the finalist count, and laps 5, 10 and 15 all come before lap
        // 20.
        Assert.True(EliminationSchedule.Validate(20, 20, 10, Rounds(1, 5, 2, 2, 10, 3, 3, 15, 5)).IsValid);
        Assert.Throws<ArgumentNullException>(() => EliminationSchedule.GetTargetAfter(20, null, 1));
    }

    /// <summary>
    /// The cases are: 0 starters; no rounds; lap 0; sequences 2 then 1; laps 10 then 5; a round at
    /// lap 10 in a 10-lap race; 20 − 12 = 8, below the 10 finalists; 20 − 5 = 15, not 10.
    /// </summary>
    [Theory]
    [InlineData(0, 20, 10, new[] { 1, 5, 2 }, "Starting count must be positive.")]
    [InlineData(20, 20, 10, new int[0], "At least one elimination round is required.")]
    [InlineData(20, 20, 10, new[] { 1, 0, 10 }, "Elimination lap must be positive.")]
    [InlineData(20, 20, 10, new[] { 2, 5, 5, 1, 10, 5 }, "Round sequences must be strictly increasing.")]
    [InlineData(20, 20, 10, new[] { 1, 10, 5, 2, 5, 5 }, "Elimination laps must be strictly increasing.")]
    [InlineData(20, 10, 10, new[] { 1, 5, 5, 2, 10, 5 }, "Elimination rounds must occur before the final lap.")]
    [InlineData(20, 20, 10, new[] { 1, 5, 12 }, "The scheduled target cannot be below the finalist count.")]
    [InlineData(20, 20, 10, new[] { 1, 5, 5 }, "The final scheduled target must equal the finalist count.")]
    public void InvalidSchedulesReportTheBrokenRule(int starters, int laps, int finalists, int[] rounds, string error)
    {
        var result = EliminationSchedule.Validate(starters, laps, finalists, Rounds(rounds));

        Assert.False(result.IsValid);
        // Contains is used, so other messages may appear alongside the expected one.
        Assert.Contains(error, result.Errors);
    }

    [Fact]
    public void NullRoundIsReportedAndSkipped()
    {
        var rounds = Rounds(1, 5, 10);
        rounds.Insert(0, null);

        var result = EliminationSchedule.Validate(20, 20, 10, rounds);

        // Only one message is expected: the null entry is skipped, and the remaining round leaves
        // 20 − 10 = 10, which matches the finalists.
        Assert.Equal(new[] { "Elimination rounds cannot be null." }, result.Errors);
    }

    [Fact]
    public void StartingCountMustMatchTheStartList()
    {
        Assert.True(EliminationSchedule.ValidateStartingCount(20, 20).IsValid);
        var error = Assert.Single(EliminationSchedule.ValidateStartingCount(20, 18).Errors);
        Assert.Contains("expects 20 skaters", error);
        Assert.Contains("contains 18", error);
    }
}
