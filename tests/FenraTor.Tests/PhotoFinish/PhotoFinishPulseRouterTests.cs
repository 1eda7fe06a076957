/*
 * Tests the photo-finish pulse router with an in-test camera whose passings always carry raw time
 * 41.237 and raw data "raw". Start builds a router for competition 3 with one participant keyed by
 * CNR 112, sets schedule filter 9, collects every raised pulse and starts the router. The tests
 * expect the competitor to be found by camera CNR plus offset, other schedule numbers to be
 * dropped, unmatched passings to still be raised, and Start after Dispose to throw.
 */
using System.ComponentModel;
using FenraTor.DAL.Entities;
using FenraTor.PhotoFinish.PulseRouter;
using FenraTor.Port.Abstract;
using FenraTor.Port.Concrete.Protocols.PhotoFinish;
using Newtonsoft.Json.Linq;

namespace FenraTor.Tests.PhotoFinish;

public class PhotoFinishPulseRouterTests
{
    private sealed class Camera : IPhotoFinishClock
    {
        public event EventHandler<PhotoFinishPassageEventArgs>? Passing;
        public event PropertyChangedEventHandler? PropertyChanged;
        public string Name => "camera";
        public int ClockId { get; set; } = 7;
        public int Priority { get; set; }
        public TimingDeviceType DeviceType => TimingDeviceType.PhotoFinish;
        public bool IsRunTime => true;
        public ClockStatus Status => ClockStatus.Running;
        public IPort Port => null!;
        public bool Initialize() => true;
        public JObject Serialize() => new();
        public ITimingDevice DeepCopy() => this;
        public void Dispose() { }
        /// <summary>
        /// The default schedule number 9 matches the router's filter, so plain calls are not
        /// dropped by it.
        /// </summary>
        public void Pass(int cnr, int? scheduleNumber = 9, int? startNumber = null)
            => Passing?.Invoke(this, new PhotoFinishPassageEventArgs(cnr, 41.237m, "raw", startNumber, null, scheduleNumber));
    }

    private readonly Camera _camera = new();
    private readonly List<Pulse> _pulses = new();

    private IPulseRouter Start(int offset)
    {
        // CNR 112 is start number 5, competitor 42.
        var participants = new Dictionary<int, PhotoFinishParticipant> { [112] = new(5, 42) };
        // The 3 becomes the pulse's CompetitionId. The offset is added to the camera's CNR before
        // the participant lookup, so with 100 a passing of CNR 12 finds entry 112.
        var router = BasePulseRouter.CreatePulseRouter(_camera, participants, 3, offset);
        router.ScheduleNumberFilter = 9;
        router.PulseReceived += (_, e) => _pulses.Add(e.Pulse!);
        router.Start();
        return router;
    }

    [Fact]
    public void Passing_BecomesPulseOfCompetitorFoundByCnrPlusOffset()
    {
        Start(100);
        _camera.Pass(12);

        var pulse = Assert.Single(_pulses);
        Assert.Equal((42, 5, 3, 7, 41.237m, "raw"),
            (pulse.CompetitorId, pulse.RaceNumber, pulse.CompetitionId, pulse.ClockId, pulse.RawTime, pulse.RawData));
    }

    [Fact]
    public void Passing_OfAnotherScheduleNumber_IsDropped_WithoutOneItPasses()
    {
        Start(100);
        _camera.Pass(12, scheduleNumber: 8);
        Assert.Empty(_pulses);

        _camera.Pass(12, scheduleNumber: null);
        Assert.Equal(42, Assert.Single(_pulses).CompetitorId);
    }

    [Fact]
    public void UnmatchedPassing_GivesPulseWithoutCompetitor_AndTheCamerasStartNumber()
    {
        Start(0);
        // With offset 0, CNR 12 finds no entry, so the pulse has no competitor and takes its race
        // number from the passing's start number 8.
        _camera.Pass(12, startNumber: 8);

        var pulse = Assert.Single(_pulses);
        Assert.Null(pulse.CompetitorId);
        Assert.Equal(8, pulse.RaceNumber);
    }

    [Fact]
    public void StartTwice_RaisesOnce_AndDisposedRouterStopsListening()
    {
        var router = Start(100);
        // A second Start must not subscribe to the camera again, or each passing would be raised
        // twice.
        router.Start();
        _camera.Pass(12);
        Assert.Single(_pulses);

        router.Dispose();
        _camera.Pass(12);
        Assert.Single(_pulses);
        Assert.Throws<ObjectDisposedException>(router.Start);
    }
}
