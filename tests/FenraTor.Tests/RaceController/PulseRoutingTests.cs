/*
 * Checks how timing input turns into race data. TransponderPulseRouter turns clock reads into
 * RawPulse events, merging one skater's chips within a time window. A HistoricalScheduler drives
 * that window, so virtual time set by AdvanceBy decides when a buffered read is released.
 * PairController takes the routed pulses or photo-finish events and applies them to IndividualRace
 * objects. The last test exercises TransponderPairingBuffer alone with string payloads.
 */
using System.ComponentModel;
using System.Reactive.Concurrency;
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.Port.Abstract;
using FenraTor.Port.Concrete.Protocols.PhotoFinish;
using FenraTor.Port.Concrete.Protocols.Transponder;
using FenraTor.RaceController.Controllers;
using FenraTor.RaceController.Interfaces;
using FenraTor.RaceController.Models;
using FenraTor.RaceController.PulseRouters;
using FenraTor.RaceController.Support;

namespace FenraTor.Tests.RaceController;

public class PulseRoutingTests
{
    /// <summary>
    /// Shared loops: Finish is on location F1 and Lap5 on an intermediate location; routed pulses
    /// carry the loop as the Loop text and the loop object as Container.
    /// </summary>
    private static readonly TransponderLoop Finish = new() { Id = "1", Name = "Finish", Location = LoopLocation.F1 };
    private static readonly TransponderLoop Lap5 = new() { Id = "5", Name = "L5", Location = LoopLocation.L5, Position = .5m };

    /// <summary>
    /// Binds a chip id and code to competitor 7 in competition 5, so two calls give the same skater
    /// two chips.
    /// </summary>
    private static TransponderAssignment Chip(string id, string code) =>
        new() { CompetitorId = 7, CompetitionId = 5, TransponderId = id, Transponder = new Transponder { TransponderId = id, Code = code } };

    [Fact]
    public void A_skaters_two_chips_become_one_passing_pulse_with_the_earliest_time()
    {
        var races = new ObservableRaceCollection { new IndividualRace(RaceFactory.Result(Distance.ID_1000, 70, 7, 3), 2) };
        // The fake controller supplies races, competition and chips, so the router can map chip
        // codes to competitor 7 and to race number 3 of the race given above.
        var controller = Fake.Of<IRaceController>(("Races", races), ("Competition", new Competition { CompetitionId = 5 }),
            ("AssignedTransponders", new BindingList<TransponderAssignment> { Chip("012L", "AB-00001"), Chip("012R", "AB-00002") }));
        var clock = new FakeTransponderClock();
        var scheduler = new HistoricalScheduler();
        var pulses = new List<RawPulse>();
        var reads = new List<TransponderInfo>();
        using var router = new TransponderPulseRouter(clock, controller, null, null, scheduler);
        router.OnPulse += (_, pulse) => pulses.Add(pulse);
        router.OnTransponderArrived += (_, info) => reads.Add(info);

        // The two chips of competitor 7 cross within 0.05 s, out of order; ZZ-99999 belongs to no
        // assignment.
        clock.Pass(Finish, "AB-00002", 100.25m);
        clock.Pass(Finish, "AB-00001", 100.2m);
        clock.Pass(Finish, "ZZ-99999", 100.3m);
        // Both chips have arrived, so 1 ms of virtual time is enough to release the merged pulse
        // well before the window would close.
        scheduler.AdvanceBy(TimeSpan.FromMilliseconds(1));

        var pulse = Assert.Single(pulses);
        Assert.Equal(PulseTypes.Passing, pulse.Type);
        Assert.Equal(7, pulse.CompetitorId);
        Assert.Equal(3, pulse.RaceNumber);
        Assert.Equal(5, pulse.CompetitionId);
        Assert.Equal(4, pulse.ClockId);
        // The earlier chip time, 100.2, wins even though that chip was read second.
        Assert.Equal(100.2m, pulse.RawTime);
        Assert.Equal("F1", pulse.Loop);
        Assert.Same(Finish, pulse.Container);
        // The transponder-arrived event fires for all three reads, the unknown chip included, but
        // only the assigned pair produces a pulse.
        Assert.Equal(3, reads.Count);
        Assert.Null(reads[2].CompetitorId);

        // A lap loop gives an intermediate; a single chip is released when the window closes.
        clock.Pass(Lap5, "AB-00001", 120m);
        scheduler.AdvanceBy(TimeSpan.FromMilliseconds(100));
        Assert.Single(pulses);
        // At 100 ms the lone chip is still held; by 300 ms the window has closed and the read goes
        // out, typed as an intermediate because it came from Lap5.
        scheduler.AdvanceBy(TimeSpan.FromMilliseconds(200));
        Assert.Equal(PulseTypes.Intermediate, pulses[1].Type);
    }

    [Fact]
    public async Task A_warm_up_read_before_the_start_is_no_lap_of_the_pair_race()
    {
        var race = new IndividualRace(RaceFactory.Result(Distance.ID_500, 70, 7, 3), 2);
        // A real PairController with a transponder device, so pulses run through the full race
        // logic instead of a fake.
        using var controller = new PairController(Fake.Of<ITimingDevice>(("DeviceType", TimingDeviceType.Transponder)), race);
        controller.AssignedTransponders.Add(Chip("012L", "AB-00001"));
        var clock = new FakeTransponderClock();
        var scheduler = new HistoricalScheduler();
        var fed = new List<Task>();
        using var router = new TransponderPulseRouter(clock, controller, null, null, scheduler);
        // Feed is asynchronous, so the tasks are kept and awaited before the race is checked.
        router.OnPulse += (_, pulse) => fed.Add(controller.Feed(pulse));

        // A read 100 s before the start at 36100; the test expects it to add no lap.
        clock.Pass(Finish, "AB-00001", 36000m);
        scheduler.AdvanceBy(TimeSpan.FromSeconds(1));
        clock.Start(36100m);
        // Each pass is followed by 1 s of virtual time so the single chip is released. Times are
        // measured from the start: 36110.5 − 36100 = 10.5 and 36138.214 − 36100 = 38.214.
        foreach (var time in new[] { 36110.5m, 36138.214m })
        {
            clock.Pass(Finish, "AB-00001", time);
            scheduler.AdvanceBy(TimeSpan.FromSeconds(1));
        }
        await Task.WhenAll(fed);

        Assert.Equal(RaceStates.Finished, race.State);
        Assert.Equal(38.214m, race.Time);
        Assert.Equal(new[] { 10.5m, 38.214m }, race.Laps.Values.Select(x => x.PassageTime));
    }

    [Fact]
    public async Task A_second_chip_reported_late_with_an_earlier_time_corrects_the_lap_and_its_lap_time()
    {
        var race = new IndividualRace(RaceFactory.Result(Distance.ID_500, 70, 7, 3), 2);
        using var controller = new PairController(Fake.Of<ITimingDevice>(("DeviceType", TimingDeviceType.Transponder)), race);
        controller.AssignedTransponders.Add(Chip("012L", "AB-00001"));
        controller.AssignedTransponders.Add(Chip("012R", "AB-00002"));
        var clock = new FakeTransponderClock();
        var scheduler = new HistoricalScheduler();
        var fed = new List<Task>();
        using var router = new TransponderPulseRouter(clock, controller, null, null, scheduler);
        router.OnPulse += (_, pulse) => fed.Add(controller.Feed(pulse));

        clock.Start(100m);
        // The second chip's 110.3 is read only after AB-00001's 110.5 has already been released as
        // lap 1, and its earlier time is expected to replace that lap.
        foreach (var (code, time) in new[] { ("AB-00001", 110.5m), ("AB-00002", 110.3m), ("AB-00001", 138.214m) })
        {
            clock.Pass(Finish, code, time);
            scheduler.AdvanceBy(TimeSpan.FromSeconds(1));
        }
        await Task.WhenAll(fed);

        // Lap 1 becomes 110.3 − 100 = 10.3; lap 2's lap time is 38.214 − 10.3 = 27.914, expected
        // as 27.91.
        Assert.Equal(new[] { (10.3m, 10.3m), (38.214m, 27.91m) }, race.Laps.Values.Select(x => (x.PassageTime, x.LapTime.Value)));
    }

    [Fact]
    public void A_photo_finish_time_is_the_final_lap_of_the_race()
    {
        var camera = Fake.Of<IPhotoFinishClock>(("DeviceType", TimingDeviceType.PhotoFinish));
        var first = new IndividualRace(RaceFactory.Result(Distance.ID_500, 70, 7, 3), 2);
        var second = new IndividualRace(RaceFactory.Result(Distance.ID_500, 71, 8, 4), 2);
        using var controller = new PairController(camera, first, second);

        ((Fake)(object)camera).Raise("Passing", new PhotoFinishPassageEventArgs(70, 38.214m, "70 38.214"));
        ((Fake)(object)camera).Raise("Passing", new PhotoFinishPassageEventArgs(71, 38.900m, "71 38.900"));

        Assert.Equal((RaceStates.Finished, 38.214m), (first.State, first.Time));
        Assert.Equal((RaceStates.Finished, 38.900m), (second.State, second.Time));
    }

    [Fact]
    public void A_controller_disposed_during_a_clock_change_leaves_the_new_clock_alone()
    {
        var clockA = new FakeTransponderClock();
        var clockB = new FakeTransponderClock();
        var context = Fake.Of<IFenraTorContext>(("TimingDevice", clockA));
        // Declared before the handler so the lambda can capture it; it is assigned before
        // TimingDevice changes and the handler runs.
        PairRaceController controller = null;
        // The race view manager subscribes first and closes the session on the same notification.
        context.PropertyChanged += (_, _) => controller.Dispose();
        controller = new PairController(context, new IndividualRace(RaceFactory.Result(Distance.ID_500, 70), 2));
        Assert.True(clockA.HasHandlers);

        context.TimingDevice = clockB;

        // After disposal the controller must have left clock A and must not have subscribed to
        // clock B.
        Assert.False(clockA.HasHandlers);
        Assert.False(clockB.HasHandlers);
    }

    [Fact]
    public void Start_pulse_goes_to_the_lowest_start_number_waiting()
    {
        // The two races carry race numbers 4 and 5, and a start pulse carries no competitor to
        // choose between them.
        var races = new ObservableRaceCollection
        {
            new IndividualRace(RaceFactory.Result(Distance.ID_500, 1, 1, 4), 2),
            new IndividualRace(RaceFactory.Result(Distance.ID_500, 2, 2, 5), 2),
        };
        var controller = Fake.Of<IRaceController>(("Races", races), ("AssignedTransponders", new BindingList<TransponderAssignment>()));
        var clock = new FakeTransponderClock();
        RawPulse received = null;
        using var router = new TransponderPulseRouter(clock, controller, null, null, new HistoricalScheduler());
        router.OnPulse += (_, pulse) => received = pulse;
        // The scheduler is never advanced, so the start pulse is expected to be raised at once and
        // not buffered.
        clock.Start(12m);
        Assert.Equal(PulseTypes.Start, received.Type);
        Assert.Equal(4, received.RaceNumber);
    }

    [Fact]
    public void Pairing_buffer_waits_for_a_second_chip_or_the_window()
    {
        var scheduler = new HistoricalScheduler();
        var released = new List<string>();
        using var buffer = new TransponderPairingBuffer<string>(scheduler, released.Add);

        // Three reads of chip A for key 1 on F1. The repeat at 10.05 is earlier than "first" and
        // takes its place. "later", 0.3 s on, stays separate. Both are released only when the 250
        // ms window passes.
        buffer.Add(1, "F1", "A", 10.10m, "first");
        buffer.Add(1, "F1", "A", 10.05m, "repeat");
        buffer.Add(1, "F1", "A", 10.40m, "later");
        Assert.Empty(released);
        scheduler.AdvanceBy(TimeSpan.FromMilliseconds(250));
        Assert.Equal(new[] { "repeat", "later" }, released);

        // For key 2 a different chip B arrives, which releases "left", the earlier read,
        // immediately without waiting for the window.
        buffer.Add(2, "F1", "A", 20m, "left");
        buffer.Add(2, "F1", "B", 20.1m, "right");
        // A further read of chip B for the pair already released is absorbed, and even a full
        // second later no third release for key 2 appears.
        buffer.Add(2, "F1", "B", 20.2m, "absorbed");
        Assert.Equal("left", released[2]);
        scheduler.AdvanceBy(TimeSpan.FromSeconds(1));
        Assert.Equal(3, released.Count);
    }
}
