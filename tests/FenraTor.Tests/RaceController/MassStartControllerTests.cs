/*
 * Drives a mass-start race controller with raw start and passing pulses and checks ranks, lapping,
 * the leader's lap, sprint points and the laps handed to persistence. The nested Controller swaps
 * persistence for an in-memory list and exposes Feed, a thin wrapper that builds a RawPulse for
 * ProcessPulseAsync. The Race helper sets up a four-skater, ten-lap field and feeds its passings
 * in time order up to a cut-off. Each test creates and disposes its own controller, so no state
 * carries from one test to the next.
 */
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.RaceController.Controllers;
using FenraTor.RaceController.Models;
using FenraTor.RaceController.PulseRouters;
using FenraTor.RaceController.Services;
using FenraTor.RaceController.Support;

namespace FenraTor.Tests.RaceController;

public class MassStartControllerTests
{
    /// <summary>
    /// Fixed five-lap, non-elimination format that detects lapped skaters, accepts a passing on any
    /// loop and infers "F1" for every lap; the controller uses it when no policy is passed.
    /// </summary>
    private sealed class Policy : IMassStartFormatPolicy
    {
        public int TotalLaps => 5;
        public bool IsElimination => false;
        public bool DetectLappedParticipants => true;
        public bool AutoPauseLapped => false;
        public bool CalculateSprintPoints => false;
        public bool AcceptLoop(string loop, int logicalLap) => true;
        public string InferLoop(int logicalLap) => "F1";
    }

    private sealed class Controller : MassStartRaceController
    {
        /// <summary>
        /// Collects each lap the controller hands to PersistPulseAsync, in call order, so tests can
        /// check what would have been saved.
        /// </summary>
        public readonly List<RaceLap> Stored = new();

        public Controller(IFenraTorContext context, IMassStartFormatPolicy policy = null)
            : base(context, new ClockLapStore(context), null, policy ?? new Policy(), new RaceSessionOperationBoundary())
        {
            // The lap count comes from the policy that was passed, or is 5 when none was passed,
            // which matches the default Policy's TotalLaps.
            LapCount = policy?.TotalLaps ?? 5;
            Competition = new Competition { Distance = new Distance(Distance.MS_10LAPS) };
        }

        /// <summary>
        /// Replaces storage so no database is touched; returning a completed task lets each Feed
        /// finish before the next pulse is sent.
        /// </summary>
        protected override Task PersistPulseAsync(RawPulse pulse, RaceLap lap)
        {
            Stored.Add(lap);
            return Task.CompletedTask;
        }

        /// <summary>
        /// competitorId defaults to 0, which the start pulses use because a start belongs to no
        /// single skater.
        /// </summary>
        public Task Feed(PulseTypes type, decimal time, int competitorId = 0) =>
            ProcessPulseAsync(new RawPulse { Type = type, RawTime = time, CompetitorId = competitorId });
    }

    [Fact]
    public async Task Passings_rank_the_field_and_a_skater_two_laps_down_is_lapped()
    {
        using var controller = new Controller(Fake.Of<IFenraTorContext>());
        var races = new[] { 1, 2, 3 }.Select(x => new MassStartRace(RaceFactory.Result(Distance.MS_16LAPS, x), 2, x, 5)).ToArray();
        controller.Races.AddRange(races);

        // Trace: start at 10, then skaters 1, 2 and 3 each complete lap 1 at 40, 41 and 42, so
        // their ranks follow crossing order.
        await controller.Feed(PulseTypes.Start, 10m);
        await controller.Feed(PulseTypes.Passing, 40m, 1);
        await controller.Feed(PulseTypes.Passing, 41m, 2);
        await controller.Feed(PulseTypes.Passing, 42m, 3);
        Assert.Equal(new int?[] { 1, 2, 3 }, races.Select(x => x.Rank));

        // Skater 1 goes on to complete laps 2 to 4 at 70, 100 and 130, so the leader's lap becomes
        // 5.
        await controller.Feed(PulseTypes.Passing, 70m, 1);
        await controller.Feed(PulseTypes.Passing, 100m, 1);
        await controller.Feed(PulseTypes.Passing, 130m, 1);
        // Fed after the leader's 130 even though its time is earlier: skater 3 completes only his
        // lap 2 while the leader has finished lap 4, and the test expects him lapped with
        // LappedLap 3.
        await controller.Feed(PulseTypes.Passing, 75m, 3);
        Assert.True(races[2].IsLapped);
        Assert.Equal(3m, races[2].LappedLap);
        // Skater 2 has not crossed again since lap 1, and he is expected not to be lapped, because
        // the lapped check is made at that skater's own crossing.
        Assert.False(races[1].IsLapped);
        Assert.Equal(5, controller.Lap);
    }

    /// <summary>
    /// MS_10LAPS from 0 up to the given time: A 30 s laps, B 0.5 s and C 1 s behind (C wins the
    /// final sprint in 299.8, A 300.0, B 300.5), D 40 s laps; at equal times A crosses first.
    /// </summary>
    private static async Task<MassStartRace[]> Race(Controller controller, decimal until)
    {
        var races = Enumerable.Range(1, 4).Select(x => new MassStartRace(RaceFactory.Result(Distance.MS_10LAPS, x), 2, x, 10)).ToArray();
        controller.Races.AddRange(races);
        await controller.Feed(PulseTypes.Start, 0m);
        // Final-lap times for A, B and C; C's 299.8 beats A's 300.0 and B's 300.5, so the
        // finishing order differs from the lap 1 to 9 order A, B, C.
        var final = new[] { 300m, 300.5m, 299.8m };
        // A crosses at 30 × lap, B 0.5 s later and C 1 s later; lap 10 uses the final-sprint times
        // instead, and D crosses at 40 × lap.
        var passings = new[] { 0m, .5m, 1m }
            .SelectMany((behind, i) => Enumerable.Range(1, 10).Select(lap => (Id: i + 1, Time: lap == 10 ? final[i] : 30 * lap + behind)))
            .Concat(Enumerable.Range(1, 10).Select(lap => (Id: 4, Time: 40m * lap)));
        // OrderBy is a stable sort, so at equal times the entry listed first goes first: at 120,
        // A's lap 4 is fed before D's lap 3. The cut-off keeps only passings at or before until.
        foreach (var (id, time) in passings.OrderBy(x => x.Time).Where(x => x.Time <= until))
            await controller.Feed(PulseTypes.Passing, time, id);
        return races;
    }

    [Fact]
    public async Task Final_sprint_points_and_order_follow_the_finishing_order()
    {
        using var controller = new Controller(Fake.Of<IFenraTorContext>(), new MassStartFormatPolicy(10));
        // A cut-off of 301 includes every final for A, B and C; Take(3) leaves out D, who by then
        // has crossed only up to 280.
        var races = (await Race(controller, 301m)).Take(3).ToArray();
        Assert.Equal(new[] { 26, 14, 32 }, races.Select(x => x.SprintPoints));
        // Ranks follow the final sprint: C first with 299.8, A second, B third.
        Assert.Equal(new int?[] { 2, 3, 1 }, races.Select(x => x.Rank));
    }

    [Fact]
    public async Task A_removed_or_corrected_lap_changes_the_race_laps_and_the_recalculated_sprint_points()
    {
        using var controller = new Controller(Fake.Of<IFenraTorContext>(), new MassStartFormatPolicy(10));
        var races = await Race(controller, 301m);
        // A loses his final lap; B, corrected to 119.5, wins the lap 4 sprint ahead of A (120).
        races[0].RemoveLap(10);
        races[1].UpdateLapManual(4, 119.5m);
        // Sprint points are recalculated only after both edits, so the expected 5, 25 and 32
        // reflect A without lap 10 and B ahead of A at lap 4.
        controller.RecalculateSprintPoints();
        Assert.DoesNotContain(races[0].RaceLaps, x => x.Number == 10);
        Assert.Equal(119.5m, races[1].RaceLaps.Single(x => x.Number == 4).PassageTime);
        Assert.Equal(new[] { 5, 25, 32 }, races.Take(3).Select(x => x.SprintPoints));
    }

    [Fact]
    public async Task A_skater_one_lap_down_is_lapped_at_his_crossing_and_that_passing_is_stored()
    {
        using var controller = new Controller(Fake.Of<IFenraTorContext>(), new MassStartFormatPolicy(10));
        // With a cut-off of 120, A (lap 4) and D (lap 3) both cross at 120 and A is fed first, so
        // at that crossing D is a full lap down.
        var d = (await Race(controller, 120m))[3];
        Assert.True(d.IsLapped);
        Assert.Equal(4m, d.LappedLap);
        // The null-conditional check allows for null entries in Stored; the passing that made D
        // lapped is still expected to be persisted as lap 3 at 120.
        Assert.Contains(controller.Stored, x => x?.ClockResultId == 4 && x.Number == 3 && x.PassageTime == 120m);
    }
}
