/*
 * Tests elimination race logic on one small race: four skaters, six laps, eliminations at laps 2
 * and 4 and two finalists. The projection calculator turns lap passings into eliminations per
 * round and final statuses, and the restart rule suggests a restart lap from that projection. The
 * presentation mapper builds the display from a projection and result views, the restart rules
 * roll clock laps back from a chosen lap, and the ranking orders mass-start results by status.
 */
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.RaceController.Controllers.Models;
using FenraTor.RaceController.Models;
using FenraTor.RaceController.Services;

namespace FenraTor.Tests.RaceController;

public class EliminationTests
{
    /// <summary>
    /// Row i holds skater i + 1's passing times, stored as laps 2, 4 and 6; a shorter row is a
    /// skater who stopped passing.
    /// </summary>
    private static readonly decimal[][] Passings = { new[] { 60m, 120m, 180m }, new[] { 61m, 121m, 181m }, new[] { 62m, 125m }, new[] { 63m } };

    /// <summary>
    /// Only a skater with all three passings counts as completed, its lap-6 passing being the clock
    /// time; ClockLapId is (i + 1) * 10 + index, so skater 3's lap 4 is 31, and thirdMissesLap4
    /// drops that passing.
    /// </summary>
    private static EliminationProjectionInput Input(bool thirdMissesLap4 = false) => new()
    {
        StartingSkaterCount = 4, TotalLaps = 6, FinalistCount = 2,
        Rounds = new[] { new EliminationRoundInput { Sequence = 1, EliminationLap = 2, PlannedEliminationCount = 1 },
                         new EliminationRoundInput { Sequence = 2, EliminationLap = 4, PlannedEliminationCount = 1 } },
        Participants = Passings.Select((times, i) => new EliminationParticipantInput
        {
            ResultId = i + 1, HasCompletedClockResult = times.Length == 3, SelectedClockTime = times.Length == 3 ? times[2] : null,
            Laps = times.Select((t, lap) => new EliminationOfficialLapInput { ClockLapId = (i + 1) * 10 + lap, Number = 2 * (lap + 1), PassageTime = t })
                .Where(x => !(thirdMissesLap4 && i == 2 && x.Number == 4)).ToArray(),
        }).ToArray(),
    };

    /// <summary>
    /// Each call builds fresh lists because Apply removes laps from them.
    /// </summary>
    private static List<ClockResult> ClockResults() => Passings.Select((times, i) => new ClockResult
    {
        ResultId = i + 1,
        ClockLaps = times.Select((t, lap) => new ClockLap { ClockLapId = (i + 1) * 10 + lap, Number = 2 * (lap + 1), IsLap = true, PassageTime = t }).ToList(),
    }).ToList();

    private static EliminationRaceSession Session() => EliminationRaceSession.Capture(9,
        new CompetitionEliminationConfiguration
        {
            StartingSkaterCount = 4, TotalLaps = 6, FinalistCount = 2,
            Rounds = new List<CompetitionEliminationRound>
            {
                new() { Sequence = 1, EliminationLap = 2, PlannedEliminationCount = 1 },
                new() { Sequence = 2, EliminationLap = 4, PlannedEliminationCount = 1 },
            },
        }, new[] { 1, 2, 3, 4 }, new[] { new Clock { ClockId = 1, Priority = 1 } });

    [Fact]
    public void Projection_eliminates_the_slowest_per_round_and_completes_the_finalists()
    {
        // At lap 2 skater 4 is slowest at 63; at lap 4 skater 3's 125 trails 120 and 121, so
        // skater 3 goes out with terminal lap 4 and skaters 1 and 2 finish.
        var projection = EliminationProjectionCalculator.Calculate(Input());
        Assert.Equal(new[] { 4 }, projection.CompletedRounds[0].EliminatedResultIds);
        Assert.Equal(new[] { 3 }, projection.CompletedRounds[1].EliminatedResultIds);
        var third = projection.Participants.Single(x => x.ResultId == 3);
        Assert.Equal((ResultStatus.Eliminated, 125m, 4), (third.Status.Value, third.Time.Value, third.TerminalLapNumber.Value));
        Assert.All(projection.Participants.Where(x => x.ResultId <= 2), x => Assert.Equal(ResultStatus.Finished, x.Status));
        // With both rounds resolved the suggested restart lap is 5 of 6, and without a projection
        // it is 1.
        Assert.Equal(5, ClockRaceRestartRules.SuggestRestartLap(projection, 6));
        Assert.Equal(1, ClockRaceRestartRules.SuggestRestartLap(null, 6));
    }

    [Fact]
    public void Projection_stops_at_the_first_round_with_missing_evidence()
    {
        // Without skater 3's lap-4 passing, round 2 is reported unresolved with skater 3 missing,
        // and no finisher is set.
        var projection = EliminationProjectionCalculator.Calculate(Input(thirdMissesLap4: true));
        Assert.Equal(2, projection.UnresolvedRoundSequence);
        Assert.Equal(new[] { 3 }, projection.MissingResultIds);
        Assert.Null(projection.Participants.Single(x => x.ResultId == 1).Status);
    }

    [Fact]
    public void Display_leaves_out_a_round_eliminated_skater_that_has_no_canonical_result()
    {
        var projection = new EliminationProjection
        {
            Participants = new[] { new ProjectedEliminationParticipant { ResultId = 1 },
                                   new ProjectedEliminationParticipant { ResultId = 2, Status = ResultStatus.Eliminated } },
            CompletedRounds = new[] { new ProjectedEliminationRound { Sequence = 1, EliminationLap = 2, EliminatedResultIds = new[] { 2 } } },
        };
        // Skater 2 was eliminated in round 1 but has no result view, so it shows in neither the
        // round nor the current order.
        var display = EliminationPresentationMapper.Map(projection, new[] { new ResultViewModel { ResultId = 1 } }, Input().Rounds);
        Assert.Empty(display.AutomaticRounds.Single().Participants);
        Assert.Equal(new[] { 1 }, display.CurrentOrder.Select(x => x.ResultId));
    }

    [Fact]
    public void Restart_discards_laps_from_the_restart_lap_and_continues_from_the_earliest_kept_passing()
    {
        var results = ClockResults();
        // Restarting at lap 3 drops laps 4 and 6 of skaters 1 and 2 and lap 4 of skater 3, five in
        // all, and the earliest kept passing, 60, becomes the offset.
        var rollback = ClockRaceRestartRules.Apply(results, 3, Session());
        Assert.Equal(60m, rollback.Offset);
        Assert.Equal(5, rollback.DiscardedLaps.Count);
        Assert.All(results, x => Assert.All(x.ClockLaps, lap => Assert.True(lap.Number < 3)));
        // Lap 7 lies beyond the race's six laps, and with every lap cleared there is no passing to
        // continue from.
        Assert.Throws<ArgumentOutOfRangeException>(() => ClockRaceRestartRules.Apply(ClockResults(), 7, Session()));
        var empty = ClockResults();
        empty.ForEach(x => x.ClockLaps.Clear());
        Assert.Throws<InvalidOperationException>(() => ClockRaceRestartRules.Apply(empty, 3, Session()));
    }

    [Fact]
    public void Ranking_puts_finishers_first_reserves_places_in_contention_and_orders_eliminated_by_terminal_lap()
    {
        MassStartResult Result(int id, ResultStatus? status, decimal? time = null, params (int Lap, decimal Time)[] laps) => new()
        {
            ResultId = id, Status = status, Time = time,
            Laps = laps.Select(x => new Lap { Number = x.Lap, PassageTime = x.Time }).ToList(),
        };
        var results = new List<MassStartResult>
        {
            Result(1, ResultStatus.Finished, 200m), Result(2, null), Result(3, null),
            Result(4, ResultStatus.Eliminated, null, (2, 60m), (4, 125m)), Result(5, ResultStatus.Eliminated, null, (2, 63m)),
            Result(6, ResultStatus.DidNotStart), Result(7, ResultStatus.Disqualified),
        };
        // Skater 1 finished and ranks 1, skaters 2 and 3 stay unranked while places 2 and 3 are
        // held, eliminated skaters follow by terminal lap, 4 before 2, and the disqualified skater
        // gets 6.
        EliminationResultRanking.Rank(results);
        Assert.Equal(new int?[] { 1, null, null, 4, 5, null, 6 }, results.Select(x => x.Rank));
    }
}
