/*
 * Tests the scoreboard view model on fake contexts. The first test checks that layout, position,
 * padding and page sizes survive Serialize and Deserialize. The second feeds running-time messages
 * through a faked clock and a hand-stepped TimeProvider, and checks when IdleRaceRevision is null
 * and how far it has counted.
 */
using FenraTor.Port.Abstract;
using FenraTor.Port.Concrete.Protocols.Scg;
using FenraTor.Scoreboard.Interfaces;
using FenraTor.Scoreboard.ViewModels.Scoreboard;

namespace FenraTor.Tests.Scoreboard;

public class ScoreboardViewModelTests
{
    /// <summary>
    /// The frequency is ticks per second, so timestamps are plain TimeSpan ticks and Advance(5.9)
    /// moves the time the view model measures by exactly 5.9 seconds.
    /// </summary>
    private sealed class ManualTime : TimeProvider
    {
        public long Ticks;
        public override long TimestampFrequency => TimeSpan.TicksPerSecond;
        public override long GetTimestamp() => Ticks;
        public void Advance(double seconds) => Ticks += TimeSpan.FromSeconds(seconds).Ticks;
    }

    /// <summary>
    /// Raises OnReceiveRunningTime on the fake behind the clock interface, so the view model gets
    /// the message as if the device had sent it; the competition is 1 unless given.
    /// </summary>
    private static void Send(IApplicationClock clock, int cnr, ScgRunningTimeStatus status, int competition = 1)
        => ((Fake)(object)clock).Raise(nameof(IApplicationClock.OnReceiveRunningTime),
            new ScgRunningTimeEventArgs { RunningTimeMessage = new RunningTimeMessage { CompetitionId = competition, Cnr = cnr, Status = status } });

    [Fact]
    public void Serialize_RoundTripsLayoutPositionAndPaging()
    {
        var context = Fake.Of<IScoreboardAppContext>();
        var viewModel = new ScoreboardViewModel(context)
        {
            Layout = ScoreboardLayout.Compact, Left = -1920, Top = 10, Width = 1280, Height = 720,
            PaddingTop = 1, PaddingBottom = 2, PaddingLeft = 3, PaddingRight = 4, DrawPageSize = 5
        };
        Assert.Equal(6, viewModel.ResultPageSize);

        // Only the Properties part of the serialized object goes back into Deserialize; the Type
        // entry is checked on its own below.
        var restored = ScoreboardViewModel.Deserialize(context, viewModel.Serialize()["Properties"]);

        Assert.Equal(nameof(ScoreboardViewModel), (string)viewModel.Serialize()["Type"]);
        Assert.Equivalent(new { viewModel.Layout, viewModel.Left, viewModel.Top, viewModel.Width, viewModel.Height, viewModel.PaddingTop,
            viewModel.PaddingBottom, viewModel.PaddingLeft, viewModel.PaddingRight, viewModel.DrawPageSize, viewModel.ResultPageSize },
            new { restored.Layout, restored.Left, restored.Top, restored.Width, restored.Height, restored.PaddingTop,
            restored.PaddingBottom, restored.PaddingLeft, restored.PaddingRight, restored.DrawPageSize, restored.ResultPageSize });
        // ResultPageSize does not go below 1: assigning 0 reads back as 1.
        viewModel.ResultPageSize = 0;
        Assert.Equal(1, viewModel.ResultPageSize);
    }

    [Fact]
    public void IdleRaceRevision_FollowsRunningSkaters()
    {
        var context = Fake.Of<IScoreboardAppContext>();
        var clock = Fake.Of<IApplicationClock>();
        context.ApplicationClock = clock;
        var time = new ManualTime();
        var viewModel = new ScoreboardViewModel(context, time);
        var idle = viewModel.IdleRaceRevision;
        Assert.NotNull(idle);

        Send(clock, 7, ScgRunningTimeStatus.Running);
        Assert.Null(viewModel.IdleRaceRevision);
        // The second message comes 5.9 s in. The view is still busy 5.9 s after it, at 11.8 s, and
        // turns idle 6.0 s after it, at 11.9 s.
        time.Advance(5.9);
        Send(clock, 7, ScgRunningTimeStatus.Running);
        time.Advance(5.9);
        Assert.Null(viewModel.IdleRaceRevision);
        time.Advance(0.1);
        // Ticks of the same skater don't count as a new race.
        Assert.Equal(idle + 1, viewModel.IdleRaceRevision);

        Send(clock, 7, ScgRunningTimeStatus.Running);
        Assert.Null(viewModel.IdleRaceRevision);
        // Finish ends the race at once, without waiting out the timeout.
        Send(clock, 7, ScgRunningTimeStatus.Finish);
        Assert.Equal(idle + 2, viewModel.IdleRaceRevision);

        // A message of another competition drops the runners tracked for the previous one.
        Send(clock, 8, ScgRunningTimeStatus.Running);
        // The Start status of skater 9 does not itself count as a runner, so the view is idle
        // right after the switch.
        Send(clock, 9, ScgRunningTimeStatus.Start, competition: 2);
        Assert.NotNull(viewModel.IdleRaceRevision);

        // A replaced clock is no longer followed, and the revision moves on.
        Send(clock, 8, ScgRunningTimeStatus.Running, competition: 2);
        context.ApplicationClock = Fake.Of<IApplicationClock>();
        Assert.Equal(idle + 5, viewModel.IdleRaceRevision);
        Send(clock, 8, ScgRunningTimeStatus.Running, competition: 2);
        Assert.Equal(idle + 5, viewModel.IdleRaceRevision);
    }
}
