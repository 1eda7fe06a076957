/*
 * Tests DLineTimingState, which keeps one display value per lane from running-time and passage
 * messages. Display returns a time and a second number for a lane at a given moment. Running
 * messages set the time a lane shows. A passage is held for a given number of seconds, and a
 * finish locks the lane until the skater is Running again. Messages from other competitors or
 * competitions are ignored, and a new competition clears lanes.
 */
using FenraTor.Port.Concrete.Protocols.Scg;
using FenraTor.Scoreboard.Services.DLine;

namespace FenraTor.Tests.Scoreboard;

public class DLineTimingStateTests
{
    /// <summary>
    /// Competitors 11 and 12 are the active ones; the armband picks the lane, as lanes 0 and 1 show
    /// below.
    /// </summary>
    private static RunningTimeMessage Running(int cnr, int armband, decimal time, ScgRunningTimeStatus status = ScgRunningTimeStatus.Running, int competition = 1)
        => new() { CompetitionId = competition, Cnr = cnr, Armband = armband, StartNumber = 1, Time = time, Status = status, ActiveCompetitors = [11, 12] };

    /// <summary>
    /// Fixed reference moment; passage holds are measured from it.
    /// </summary>
    private static readonly TimeSpan T0 = TimeSpan.FromSeconds(100);

    [Fact]
    public void Lanes_ShowRunningPassageLapAndFinish()
    {
        var state = new DLineTimingState();
        state.UpdateRunning(Running(11, 0, 20.5m));
        state.UpdateRunning(Running(12, 1, 20.4m));
        Assert.Equal(new DLineTime(20.5m, 0), state.Display(0, T0, false));
        Assert.Equal(new DLineTime(20.4m, 1), state.Display(1, T0, true));
        // Lane 2 has no competitor and shows no time.
        Assert.Equal(new DLineTime(null, 0), state.Display(2, T0, false));

        // A passage shows its time for the first half of the hold, the lap time for the second half.
        state.UpdatePassage(new PassageMessage { CompetitionId = 1, Cnr = 11, Armband = 0, Time = 35.1m, LapTime = 28.7m }, 10, T0);
        Assert.Equal(new DLineTime(35.1m, 2), state.Display(0, T0 + TimeSpan.FromSeconds(4), false));
        Assert.Equal(new DLineTime(28.7m, 2), state.Display(0, T0 + TimeSpan.FromSeconds(6), false));
        // At 10 s, the full hold, the lane is back on the running time.
        Assert.Equal(new DLineTime(20.5m, 0), state.Display(0, T0 + TimeSpan.FromSeconds(10), false));

        // A Finish status shows the final time with 2 as its second number.
        state.UpdateRunning(Running(12, 1, 75.43m, ScgRunningTimeStatus.Finish));
        Assert.Equal(new DLineTime(75.43m, 2), state.Display(1, T0, false));
        // Passages no longer override a finish; a restart (Running again) clears it.
        state.UpdatePassage(new PassageMessage { CompetitionId = 1, Cnr = 12, Armband = 1, Time = 80m }, 10, T0);
        Assert.Equal(75.43m, state.Display(1, T0, false).Seconds);
        state.UpdateRunning(Running(12, 1, 1.2m));
        Assert.Equal(new DLineTime(1.2m, 0), state.Display(1, T0, false));

        state.UpdatePassage(new PassageMessage { CompetitionId = 1, Cnr = 11, Armband = 0, Time = 70.01m, IsFinalLap = true }, 10, T0);
        // A final-lap passage also shows its time with 2, at the moment it arrives.
        Assert.Equal(new DLineTime(70.01m, 2), state.Display(0, T0, false));
    }

    [Fact]
    public void Lanes_IgnoreForeignInputAndResetOnNewCompetition()
    {
        var state = new DLineTimingState();
        state.UpdateRunning(Running(11, 0, 20m));
        // Armband 4 gets no lane, and competitor 99 is not in the active list, so lane 1 stays
        // empty.
        state.UpdateRunning(Running(11, 4, 20m));
        state.UpdateRunning(Running(99, 1, 20m));
        Assert.Null(state.Display(1, T0, false).Seconds);

        // Passages of another competitor or competition, or with a negative hold, change nothing.
        state.UpdatePassage(new PassageMessage { CompetitionId = 1, Cnr = 12, Armband = 0, Time = 30m }, 10, T0);
        state.UpdatePassage(new PassageMessage { CompetitionId = 2, Cnr = 11, Armband = 0, Time = 30m }, 10, T0);
        state.UpdatePassage(new PassageMessage { CompetitionId = 1, Cnr = 11, Armband = 0, Time = 30m }, -5, T0);
        Assert.Equal(20m, state.Display(0, T0, false).Seconds);

        // A message for competition 2 clears lane 0, which was set for competition 1, and shows
        // competitor 12 on lane 1.
        state.UpdateRunning(Running(12, 1, 5m, competition: 2));
        Assert.Null(state.Display(0, T0, false).Seconds);
        Assert.Equal(5m, state.Display(1, T0, false).Seconds);

        // A competitor that left the active list loses its lane.
        state.UpdateRunning(new RunningTimeMessage { CompetitionId = 2, Cnr = 13, Armband = 0, ActiveCompetitors = [13] });
        Assert.Null(state.Display(1, T0, false).Seconds);
    }
}
