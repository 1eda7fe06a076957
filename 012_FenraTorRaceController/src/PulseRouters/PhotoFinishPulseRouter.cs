/*
 * Connects a photo finish camera. Each passing is checked against the competition's schedule
 * number, matched to a race and raised as a passing pulse. Disposal detaches the handler.
 */
using System.Linq;
using FenraTor.DAL.Entities;
using FenraTor.Port.Abstract;
using FenraTor.Port.Concrete.Protocols.PhotoFinish;
using FenraTor.RaceController.Interfaces;
using FenraTor.RaceController.Services;

namespace FenraTor.RaceController.PulseRouters
{
    /// <summary>
    /// Photo finish: each passing names the competitor number (or start number); passings of another
    /// schedule number than the competition's are dropped.
    /// </summary>
    public class PhotoFinishPulseRouter : BasePulseRouter
    {
        private readonly IPhotoFinishClock _clock;

        public PhotoFinishPulseRouter(IPhotoFinishClock clock, IRaceController controller, ISoundEffectService soundEffects)
            : base(clock, controller, soundEffects)
        {
            _clock = clock;
            _clock.Passing += ClockOnPassing;
        }

        private void ClockOnPassing(object sender, PhotoFinishPassageEventArgs e)
        {
            // A passing is dropped only when it carries a schedule number that differs from that
            // of the loaded competition. With no number, or no competition, it goes through.
            if (e.ScheduleNumber.HasValue && Controller.Competition != null && e.ScheduleNumber != Controller.Competition.ScheduleNumber)
                return;
            // The competitor number is tried first, then the start number; when neither matches,
            // the pulse goes out without a race.
            var race = FindRaceByCnr(e.Cnr) ?? Controller.Races.FirstOrDefault(x => x.StartNumber == e.StartNumber);
            RaiseOnPulse(CreatePulse(PulseTypes.Passing, e.Time, e.RawData, race));
        }

        protected override void Unsubscribe() => _clock.Passing -= ClockOnPassing;
    }
}
