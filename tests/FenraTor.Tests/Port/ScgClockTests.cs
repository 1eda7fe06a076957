/*
 * Tests the SCG competition clock fed through FakePort. Running builds running-time lines for
 * competition 7 with competitors 12 and 34 active, and Passage builds passage lines for a CNR, lap
 * and time. The clock is expected to raise one start pulse when the status turns from 0 to 1. It
 * should pass on only increasing laps of active competitors once a race is known, and ignore
 * malformed lines.
 */
using FenraTor.Port.Concrete.Protocols;
using FenraTor.Port.Concrete.Protocols.Competition;
using FenraTor.Port.Concrete.Protocols.Competition.Scg;
using Microsoft.Extensions.Logging.Abstractions;

namespace FenraTor.Tests.Port;

public class ScgClockTests
{
    private static string Running(int status, decimal time, string active = "12,34") =>
        FormattableString.Invariant($"R|7|1|1|{active}|3|12|{time}|0|{status}|0|0|F1|0|0|0");

    private static string Passage(int cnr, decimal lap, decimal time) =>
        FormattableString.Invariant($"P|7|1|1|I|{cnr}|{lap}|30.000|{time}|0|0|0");

    [Fact]
    public void StartThenPassages_RaisesStartOnceAndDropsRepeatedOrOlderLaps()
    {
        var port = new FakePort();
        using var clock = new FenraTorCompetitionClock(NullLoggerFactory.Instance, port);
        var starts = new List<PulseEventArgs>();
        var passings = new List<CompetitionClockPassageEventArgs>();
        clock.StartPulse += (_, e) => starts.Add(e);
        clock.Passing += (_, e) => passings.Add(e);
        Assert.True(clock.Initialize());

        port.Receive(Passage(12, 1, 30m));    // no race known yet
        port.Receive(Running(0, 0m));
        port.Receive(Running(1, 0.5m));
        // Still status 1, so no second start pulse.
        port.Receive(Running(1, 1.5m));
        port.Receive(Passage(12, 1, 30m));
        port.Receive(Passage(12, 1, 30m));    // repeated datagram
        port.Receive(Passage(12, 2, 61.2m));
        port.Receive(Passage(12, 1, 70m));    // older lap
        port.Receive(Passage(99, 1, 31m));    // not in the race
        // Too few fields; the clock must skip this line without throwing.
        port.Receive("P|broken");

        Assert.Equal(0.5m, Assert.Single(starts).Time);
        Assert.Equal(new[] { 30m, 61.2m }, passings.Select(p => p.Time));
        Assert.All(passings, p => Assert.Equal(12, p.Cnr));
    }

    [Fact]
    public void NewStart_AcceptsLapOneAgain()
    {
        var port = new FakePort();
        using var clock = new FenraTorCompetitionClock(NullLoggerFactory.Instance, port);
        var passings = new List<CompetitionClockPassageEventArgs>();
        clock.Passing += (_, e) => passings.Add(e);
        clock.Initialize();

        port.Receive(Running(0, 0m));
        port.Receive(Running(1, 0m));
        port.Receive(Passage(34, 1, 30m));
        // Status 0 then 1 again starts a new race, which resets the laps seen, so lap 1 at 29 s is
        // accepted although lap 1 already passed.
        port.Receive(Running(0, 0m));
        port.Receive(Running(1, 0m));
        port.Receive(Passage(34, 1, 29m));

        Assert.Equal(2, passings.Count);
    }
}
