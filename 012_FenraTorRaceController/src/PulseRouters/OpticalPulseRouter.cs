/*
 * Connects an optical clock. The start input is routed as a start pulse; a lane eye is routed as a
 * passing of the racing skater whose next passing is due first. Disposal detaches the handler.
 */
using System.Linq;
using FenraTor.DAL.Entities;
using FenraTor.Port.Abstract;
using FenraTor.Port.Concrete.Protocols.Optical;
using FenraTor.RaceController.Interfaces;
using FenraTor.RaceController.Models;
using FenraTor.RaceController.Services;

namespace FenraTor.RaceController.PulseRouters
{
    /// <summary>
    /// Optical eyes: the start input gives the start; a lane's finish eye gives the passing of the
    /// racing skater in that lane expected first (lowest next passing).
    /// </summary>
    public class OpticalPulseRouter : BasePulseRouter
    {
        private readonly IOpticalClock _clock;

        public OpticalPulseRouter(IOpticalClock clock, IRaceController controller, ISoundEffectService soundEffects)
            : base(clock, controller, soundEffects)
        {
            _clock = clock;
            _clock.Pulse += ClockOnPulse;
        }

        private void ClockOnPulse(object sender, OpticalPulseEventArgs e)
        {
            if (e.TriggerType == TriggerType.Start)
            {
                RaiseOnPulse(CreateStartPulse(e.Time, e.RawData));
                return;
            }

            // Any trigger other than Start and Innerlane counts as the outer lane.
            var lane = e.TriggerType == TriggerType.Innerlane ? Lanes.Inner : Lanes.Outer;
            // Races that are not IndividualRace match either lane. Ordering by start plus expected
            // next passing on the device clock picks the skater due first, so 62.1 comes before
            // 63.0. With no racing skater the pulse carries no competitor.
            var race = Controller.Races.Where(x => x.State == RaceStates.Racing)
                .Where(x => x is not IndividualRace individual || individual.Lane == lane)
                .OrderBy(x => x.RelativeNextPassing)
                .FirstOrDefault();
            // The lane sound plays even when no race matched.
            SoundEffects?.PlaySound(lane == Lanes.Inner ? SkatingSounds.InnerLane : SkatingSounds.OuterLane);
            RaiseOnPulse(CreatePulse(PulseTypes.Passing, e.Time, e.RawData, race));
        }

        protected override void Unsubscribe() => _clock.Pulse -= ClockOnPulse;
    }
}
