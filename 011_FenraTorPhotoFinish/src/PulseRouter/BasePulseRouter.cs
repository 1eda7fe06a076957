/*
 * Base for routers that turn timing-device events into Pulse objects and raise them through
 * PulseReceived. The participant lookup, keyed by CNR, can be swapped at any time:
 * ReplaceParticipants exchanges it atomically and subclasses read it through ParticipantSnapshot,
 * so a handler running on another thread sees either the old or the new dictionary whole.
 * CreatePulseRouter picks the subclass from the device type.
 */
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.Port.Abstract;
using FenraTor.Port.Concrete.Protocols;

namespace FenraTor.PhotoFinish.PulseRouter;

public abstract class BasePulseRouter : IPulseRouter
{
    public System.Int32? ScheduleNumberFilter { get; set; }

    public event EventHandler<PulseEventArgs>? PulseReceived;

    protected ITimingDevice Clock;

    protected int CompetitionId;

    protected bool IsDisposed;
    protected BasePulseRouter(ITimingDevice clock, IReadOnlyDictionary<int, PhotoFinishParticipant> participants, int competitionId)
    {
        Clock = clock;
        Participants = participants;
        CompetitionId = competitionId;
    }

    public void ReplaceParticipants(IReadOnlyDictionary<int, PhotoFinishParticipant> participants)
    {
        if (participants == null)
        {
            throw new ArgumentNullException("participants");
        }

        Interlocked.Exchange(ref Participants, participants);
    }

    protected IReadOnlyDictionary<int, PhotoFinishParticipant> Participants;

    protected IReadOnlyDictionary<int, PhotoFinishParticipant> ParticipantSnapshot =>
        Volatile.Read(ref Participants);

    /// <summary>
    /// Every pulse starts as a Start pulse tagged with the clock and the competition; subclasses
    /// add the raw data.
    /// </summary>
    protected virtual Pulse CreatePulse(int snr, int? competitorId)
    {
        return new Pulse
        {
            ClockId = Clock.ClockId,
            Type = PulseTypes.Start,
            CompetitionId = CompetitionId,
            CompetitorId = competitorId,
            RaceNumber = snr
        };
    }

    protected virtual void RaiseOnPulse(Pulse pulse)
    {
        // Handlers run synchronously on whichever thread raised the device event.
        PulseReceived?.Invoke(this, new PulseEventArgs
        {
            Pulse = pulse
        });
    }

    /// <summary>
    /// Only photo-finish devices are supported, and any other device type throws; the offset is
    /// passed through for CNR lookups.
    /// </summary>
    public static IPulseRouter CreatePulseRouter(ITimingDevice timingDevice, IReadOnlyDictionary<int, PhotoFinishParticipant> participants,
        int competitionId, int offset)
    {
        if (timingDevice.DeviceType == TimingDeviceType.PhotoFinish)
        {
            return new PhotoFinishPulseRouter((IPhotoFinishClock)timingDevice, participants, competitionId, offset);
        }

        throw new ArgumentOutOfRangeException(); 
    }

    public abstract void Start();

    public abstract void Dispose();
}
