/*
 * Subscribes to a photo-finish clock's Passing event and converts each passage into a Pulse. Start
 * attaches the handler, removing it first so repeated calls do not subscribe twice, and Dispose
 * detaches it once. Each passage is filtered by schedule number, then matched to a participant by
 * its CNR plus the configured offset; unmatched passages are still raised, without a competitor
 * id.
 */
using FenraTor.DAL.Entities;
using FenraTor.Port.Abstract;
using FenraTor.Port.Concrete.Protocols;
using FenraTor.Port.Concrete.Protocols.PhotoFinish;
using FenraTor.Port.Concrete.Protocols.Transponder;

namespace FenraTor.PhotoFinish.PulseRouter;

public class PhotoFinishPulseRouter : BasePulseRouter
{
    private readonly int _offset;

    public PhotoFinishPulseRouter(IPhotoFinishClock clock, IReadOnlyDictionary<int, PhotoFinishParticipant> participants, int competitionId, int offset) :
        base(clock,participants,competitionId)
    {
        _offset = offset;
    }

    public override void Start()
    {
        if (IsDisposed)
        {
            throw new ObjectDisposedException(nameof(PhotoFinishPulseRouter));
        }

        ((IPhotoFinishClock)Clock).Passing -= OnPassing;
        ((IPhotoFinishClock)Clock).Passing += OnPassing;
    }

    public override void Dispose()
    {
        if (IsDisposed)
        {
            return;
        }

        ((IPhotoFinishClock)Clock).Passing -= OnPassing;
        IsDisposed = true;
    }

    private void CreatePulse(int snr, int? competitorId, PhotoFinishPassageEventArgs args)
    {
        var pulse = base.CreatePulse(snr, competitorId);

        pulse.RawData = args.RawData;
        pulse.RawTime = args.Time;
        pulse.Loop = LoopLocation.Uknown.ToString();
        RaiseOnPulse(pulse);
    }

    private void OnPassing(object? sender, PhotoFinishPassageEventArgs args)
    {
        // A passage is dropped only when both sides have a schedule number and they differ; a
        // missing number on either side lets it through.
        if (args.ScheduleNumber.HasValue && this.ScheduleNumberFilter.HasValue && args.ScheduleNumber != ScheduleNumberFilter)
        {
            return;
        }

        // For example, CNR 12 with an offset of 100 looks up key 112.
        if (ParticipantSnapshot.TryGetValue(args.Cnr + _offset, out var participant))
        {
            // A start number sent by the clock takes precedence over the participant's.
            CreatePulse(args.StartNumber ?? participant.StartNumber, participant.CompetitorId, args);
            return;
        }

        // With no match and no start number from the clock, the race number becomes 0.
        CreatePulse(args.StartNumber ?? default, null, args);
    }

}
