/*
 * Checks how RaceSnapshotBuilder turns a competition and its mass-start results into a message. It
 * covers ordering, leader and status codes for a plain mass start, round bookkeeping for an
 * elimination race, and refusal of an elimination race that has no configuration.
 */
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure.Services.RaceSnapshots;

namespace FenraTor.Tests.Infrastructure;

public class RaceSnapshotBuilderTests
{
    /// <summary>
    /// Builds a result whose result id, competitor id and cap number all equal id, and whose CNR is
    /// 10 + id, so skater 2 appears as CNR 12. Each tuple adds one lap with its number and passage
    /// time.
    /// </summary>
    private static MassStartResult Skater(int id, ResultStatus? status, int? rank, params (decimal Lap, decimal Passage)[] laps)
    {
        var result = new MassStartResult
        {
            ResultId = id, CompetitorId = id, CapNumber = id, Status = status, Rank = rank,
            Competitor = new IndividualCompetitor { CompetitorId = id, CNR = 10 + id, Skater = new Skater { FirstName = "F", LastName = "L" + id } }
        };
        foreach (var (lap, passage) in laps)
            result.Laps.Add(new Lap { Number = lap, PassageTime = passage, Time = 10m });
        return result;
    }

    [Fact]
    public void MassStart_OrdersFinishedThenActiveThenOthers_AndNamesTheLeader()
    {
        var competition = new Competition { CompetitionId = 7, Distance = new Distance("MS_16LAPS") };
        var results = new[]
        {
            Skater(1, ResultStatus.Finished, 2, (16m, 300m)),
            Skater(2, ResultStatus.Finished, 1, (16m, 299m)),
            Skater(3, null, null, (15m, 290m)),
            Skater(4, null, null, (14m, 280m), (15m, 285m)),
            Skater(5, ResultStatus.DidNotFinish, null, (5m, 100m)),
        };

        var message = RaceSnapshotBuilder.Build(competition, results);

        Assert.Equal("MASS_START", message.Kind);
        // Finishers come first by rank, so skater 2 (rank 1) precedes skater 1. Active skaters
        // come next: both reached lap 15, and skater 4 passed at 285 before skater 3 at 290. The
        // DNF comes last.
        Assert.Equal(new[] { 12, 11, 14, 13, 15 }, message.Payload.Participants.Select(p => p.Cnr));
        Assert.Equal(new[] { 1, 2, 3, 4, 5 }, message.Payload.Participants.Select(p => p.Order));
        // The leader is the rank-1 finisher, CNR 12, and the current lap is 16, the lap the
        // finishers reached.
        Assert.Equal(12, message.Payload.LeaderCnr);
        Assert.Equal(16, message.Payload.CurrentLap);
        // Finished maps to FIN and DidNotFinish to DNF, while a null status stays null.
        Assert.Equal(new[] { "FIN", "FIN", null, null, "DNF" }, message.Payload.Participants.Select(p => p.Status));
    }

    [Fact]
    public void Elimination_TieAtTheCutOffEliminatesBoth_AndAMissingPassageStopsTheNextRound()
    {
        // The rounds are given out of order, sequence 2 before 1, to show that the schedule is
        // sorted.
        var competition = new Competition
        {
            Distance = new Distance("MS_ELIM"),
            EliminationConfiguration = new CompetitionEliminationConfiguration
            {
                StartingSkaterCount = 4, TotalLaps = 6, FinalistCount = 2,
                Rounds = new List<CompetitionEliminationRound>
                {
                    new() { Sequence = 2, EliminationLap = 4, PlannedEliminationCount = 1 },
                    new() { Sequence = 1, EliminationLap = 2, PlannedEliminationCount = 1 },
                }
            }
        };
        // At lap 2 skaters 2 and 3 share the slowest passage, 31, so with one planned elimination
        // both go out. Skater 4 has no lap-4 passage, so round 2 cannot be decided.
        var results = new[]
        {
            Skater(1, null, null, (2m, 30m), (4m, 60m)),
            Skater(2, null, null, (2m, 31m)),
            Skater(3, null, null, (2m, 31m)),
            Skater(4, null, null, (2m, 29m)),
        };

        var payload = RaceSnapshotBuilder.Build(competition, results).Payload;

        Assert.Equal(new[] { 1, 2 }, payload.Schedule.Select(r => r.Sequence));
        var round = Assert.Single(payload.CompletedRounds);
        // Both tied skaters, CNR 12 and 13, are listed as eliminated in the single completed
        // round.
        Assert.Equal(new[] { 12, 13 }, round.EliminatedCnrs);
        // Round 2 stays unresolved because CNR 14 is missing its lap-4 passage, and no count is
        // given for the round after it.
        Assert.Equal(2, payload.UnresolvedRoundSequence);
        Assert.Equal(new[] { 14 }, payload.MissingCnrs);
        Assert.Equal(0, payload.NextRoundCount);
    }

    [Fact]
    public void Elimination_WithoutConfiguration_IsRefused()
    {
        var competition = new Competition { Distance = new Distance("MS_ELIM") };
        // An elimination distance without EliminationConfiguration throws even when there are no
        // results.
        Assert.Throws<InvalidOperationException>(() => RaceSnapshotBuilder.Build(competition, Array.Empty<MassStartResult>()));
    }
}
