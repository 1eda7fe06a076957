/*
 * Connects a competition clock to the race controller. The constructor subscribes to its start and
 * passing events, and each handler builds a RawPulse and raises it through the base router.
 * Unsubscribe detaches both handlers on dispose.
 */
using FenraTor.DAL.Entities;
using FenraTor.Port.Abstract;
using FenraTor.Port.Concrete.Protocols;
using FenraTor.Port.Concrete.Protocols.Competition;
using FenraTor.RaceController.Interfaces;
using FenraTor.RaceController.Services;

namespace FenraTor.RaceController.PulseRouters
{
    /// <summary>
    /// Competition clocks: start pulses and passings that name the competitor number.
    /// </summary>
    public class CompetitionClockPulseRouter : BasePulseRouter
    {
        private readonly ICompetitionClock _clock;

        public CompetitionClockPulseRouter(ICompetitionClock clock, IRaceController controller, ISoundEffectService soundEffects)
            : base(clock, controller, soundEffects)
        {
            _clock = clock;
            _clock.StartPulse += ClockOnStartPulse;
            _clock.Passing += ClockOnPassing;
        }

        /// <summary>
        /// Start pulses name no competitor; the base gives them the lowest start number still
        /// waiting.
        /// </summary>
        private void ClockOnStartPulse(object sender, PulseEventArgs e) => RaiseOnPulse(CreateStartPulse(e.Time, e.RawData));

        private void ClockOnPassing(object sender, CompetitionClockPassageEventArgs e)
        {
            // The race is found by competitor number; an unknown number still raises a pulse,
            // without competitor or race number.
            var pulse = CreatePulse(PulseTypes.Passing, e.Time, e.RawData, FindRaceByCnr(e.Cnr));
            // The loop object goes to Container and its location text to Loop; without a loop both
            // stay null.
            if (e.Loop != null)
            {
                pulse.Container = e.Loop;
                pulse.Loop = e.Loop.Location.ToString();
            }
            RaiseOnPulse(pulse);
        }

        protected override void Unsubscribe()
        {
            _clock.StartPulse -= ClockOnStartPulse;
            _clock.Passing -= ClockOnPassing;
        }
    }
}
