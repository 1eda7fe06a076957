/*
 * Shared fakes for race-controller tests. They provide a transponder clock that raises passings
 * and start pulses on command, a factory for clock results, and a pair race controller whose
 * pulses are fed in directly and never stored.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Reflection;
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.Port.Abstract;
using FenraTor.Port.Concrete.Protocols;
using FenraTor.Port.Concrete.Protocols.Transponder;
using FenraTor.RaceController.Controllers;
using FenraTor.RaceController.Controllers.Models;
using FenraTor.RaceController.Interfaces;
using FenraTor.RaceController.Models;
using FenraTor.RaceController.PulseRouters;
using FenraTor.RaceController.Services;
using FenraTor.RaceController.Support;
using Newtonsoft.Json.Linq;

namespace FenraTor.Tests.RaceController;

/// <summary>
/// Transponder device on clock id 4 that does nothing by itself. Pass and Start raise its events
/// synchronously, and HasHandlers shows whether anything is still subscribed.
/// </summary>
public sealed class FakeTransponderClock : ITransponderClock
{
    public event EventHandler<TransponderPassageEventArgs> Passing;
    public event EventHandler<PulseEventArgs> StartPulse;
    public event PropertyChangedEventHandler PropertyChanged;
    public string Name => "fake";
    public int ClockId { get; set; } = 4;
    public int Priority { get; set; }
    public TimingDeviceType DeviceType => TimingDeviceType.Transponder;
    public bool IsRunTime => false;
    public ClockStatus Status => ClockStatus.Running;
    public IPort Port => null;
    public bool Initialize() => true;
    public JObject Serialize() => new();
    public ITimingDevice DeepCopy() => this;
    public void Dispose() { }
    /// <summary>
    /// The transponder code is also used as the raw data of the passage.
    /// </summary>
    public void Pass(TransponderLoop loop, string code, decimal time) => Passing?.Invoke(this, new TransponderPassageEventArgs(loop, code, time, code));
    public void Start(decimal time) => StartPulse?.Invoke(this, new PulseEventArgs(time, "start"));
    public bool HasHandlers => Passing != null || StartPulse != null;
}

internal static class RaceFactory
{
    /// <summary>
    /// A competitorId of 0 means the CNR is used. The CNR also serves as clock result id and result
    /// id, and the skater starts in the inner lane with no laps.
    /// </summary>
    public static ClockResultViewModel Result(string distanceId, int cnr, int competitorId = 0, int startNumber = 1) => new()
    {
        Distance = new Distance(distanceId), CNR = cnr, CompetitorId = competitorId == 0 ? cnr : competitorId,
        ClockResultId = cnr, ResultId = cnr, StartNumber = startNumber, StartLane = Lanes.Inner,
        ClockLaps = new ObservableCollection<RaceLap>(),
    };
}

/// <summary>A pair controller on the given device (its own router built from it) with one race, storing nothing.</summary>
internal sealed class PairController : PairRaceController
{
    /// <summary>
    /// The faked context supplies only TimingDevice; other members come from whatever Fake.Of
    /// provides.
    /// </summary>
    public PairController(ITimingDevice device, params IRace[] races) : this(Fake.Of<IFenraTorContext>(("TimingDevice", device)), races) { }

    public PairController(IFenraTorContext context, params IRace[] races)
        : base(context, new ClockLapStore(context), new LogTimingEventService(context), Fake.Of<ISoundEffectService>(), new RaceSessionOperationBoundary())
    {
        // The first race's distance sets the competition, so at least one race must be given.
        Competition = new Competition { Distance = races[0].Distance };
        foreach (var race in races) Races.Add(race);
    }

    /// <summary>
    /// Lets a test push a pulse into the base controller's processing and await it.
    /// </summary>
    public Task Feed(RawPulse pulse) => ProcessPulseAsync(pulse);
    /// <summary>
    /// This override and CheckStatus are no-ops, so pulses are processed with no storage and no
    /// status checks.
    /// </summary>
    protected override Task PersistPulseAsync(RawPulse pulse, RaceLap lap) => Task.CompletedTask;
    protected override Task CheckStatus() => Task.CompletedTask;
}
