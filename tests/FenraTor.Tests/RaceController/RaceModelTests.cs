/*
 * Unit tests for the race models alone, with pulses passed straight to IndividualRace and
 * MassStartRace and no controller or router in between. Passings are built by At; start pulses are
 * built inline.
 */
using FenraTor.DAL.Entities;
using FenraTor.RaceController.Interfaces;
using FenraTor.RaceController.Models;
using FenraTor.RaceController.PulseRouters;

namespace FenraTor.Tests.RaceController;

public class RaceModelTests
{
    private static RawPulse At(decimal time) => new() { Type = PulseTypes.Passing, RawTime = time };

    [Fact]
    public void IndividualRace_records_laps_estimates_and_finishes_on_the_final_lap()
    {
        var race = new IndividualRace(RaceFactory.Result(Distance.ID_500, 10), 2);
        var finished = 0;
        race.Finished += (_, _) => finished++;
        // Start at 5, so every passage time below is the raw time minus 5.
        race.ProcessStartPulse(new RawPulse { Type = PulseTypes.Start, RawTime = 5m });
        Assert.Equal(RaceStates.Racing, race.State);

        // Lap 1 at 15.5 gives 10.5; the race then moves to lap 2, which is also its final lap.
        var first = race.ProcessPassing(At(15.5m), false);
        Assert.Equal(1, first.Number);
        Assert.Equal(10.5m, first.LapTime);
        Assert.Equal(2, race.Lap);
        Assert.True(race.IsFinalLap);
        Assert.Equal(52.5m, race.NextPassing);
        Assert.Equal(52.5m, race.RaceEstimate);

        // 400 m in 5 s is faster than any skater: dropped.
        Assert.Null(race.ProcessPassing(At(20.5m), false));

        // Lap time 43 − 15.5 = 27.5 and race time 43 − 5 = 38; the Finished event is expected to
        // fire exactly once.
        var last = race.ProcessPassing(At(43m), false);
        Assert.Equal(27.5m, last.LapTime);
        Assert.True(last.IsFinalLap);
        Assert.Equal(RaceStates.Finished, race.State);
        Assert.Equal(38m, race.Time);
        Assert.Equal(1, finished);
    }

    [Fact]
    public void IndividualRace_takes_a_passing_just_before_the_last_one_as_that_lap()
    {
        var race = new IndividualRace(RaceFactory.Result(Distance.ID_500, 10), 2);
        race.ProcessStartPulse(new RawPulse { Type = PulseTypes.Start, RawTime = 5m });
        // Before the first passing there is no last passing to correct: a read just before the start is dropped.
        Assert.Null(race.ProcessPassing(At(4.5m), false));
        // Lap 1 recorded at 10.5.
        race.ProcessPassing(At(15.5m), false);

        // 15.2 comes after the 15.5 passing but is earlier, and it replaces lap 1 (15.2 − 5 =
        // 10.2) without moving the race on to another lap.
        var earlier = race.ProcessPassing(At(15.2m), false);
        Assert.Equal(1, earlier.Number);
        Assert.Equal(10.2m, race.Laps[1].PassageTime);
        Assert.Equal(2, race.Lap);
    }

    [Fact]
    public void Reset_returns_a_race_to_its_start()
    {
        var race = new IndividualRace(RaceFactory.Result(Distance.ID_500, 10), 2);
        // A start pulse without a Type is still accepted here.
        race.ProcessStartPulse(new RawPulse { RawTime = 5m });
        race.ProcessPassing(At(15.5m), false);
        race.Reset();
        Assert.Equal(RaceStates.Starting, race.State);
        Assert.Equal(1, race.Lap);
        Assert.Empty(race.Laps);
    }

    [Fact]
    public void MassStartRace_restores_a_restart_and_keeps_eliminated_skaters_out()
    {
        var race = new MassStartRace(RaceFactory.Result(Distance.MS_ELIM, 3), 2, 3, 16);
        var laps = new[] { new RaceLap { Number = 1, PassageTime = 30m }, new RaceLap { Number = 2, PassageTime = 61m } };
        // Restores two laps at lap 3 with time 61, which puts the race back into Racing.
        race.RestoreRestart(laps, 3, 61m, true, null);
        Assert.Equal(3, race.Lap);
        Assert.Equal(RaceStates.Racing, race.State);
        Assert.Equal(61m, race.Time);

        // The same restore with an Eliminated status leaves the race paused, and a later passing
        // is ignored and returns null.
        race.RestoreRestart(laps, 3, 61m, true, FenraTor.DAL.Abstract.ResultStatus.Eliminated);
        Assert.Equal(RaceStates.Pause, race.State);
        Assert.Null(race.ProcessPassing(At(0m), 90m));
    }
}
