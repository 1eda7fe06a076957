using System;
using System.Linq;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.Port.Abstract;
using FenraTor.RaceController.Interfaces;
using FenraTor.RaceController.Services;

namespace FenraTor.RaceController.PulseRouters
{
    /// <summary>
    /// Turns a timing device's events into RawPulses for a race controller: finds the race a pulse
    /// belongs to (competitor and start number) and raises OnPulse. CreatePulseRouter picks the
    /// router for the device kind.
    /// </summary>
    public abstract class BasePulseRouter : IPulseRouter
    {
        protected BasePulseRouter(ITimingDevice device, IRaceController controller, ISoundEffectService soundEffects)
        {
            Device = device ?? throw new ArgumentNullException(nameof(device));
            Controller = controller ?? throw new ArgumentNullException(nameof(controller));
            SoundEffects = soundEffects;
        }

        protected ITimingDevice Device { get; }
        protected IRaceController Controller { get; }
        protected ISoundEffectService SoundEffects { get; }
        protected bool IsDisposed { get; private set; }

        public event ProcessPulseHandler OnPulse;

        public static IPulseRouter CreatePulseRouter(ITimingDevice device, IRaceController controller, IDbContext dbContext,
            ISoundEffectService soundEffects)
        {
            return device switch
            {
                ITransponderClock transponder => new TransponderPulseRouter(transponder, controller, dbContext, soundEffects),
                IOpticalClock optical => new OpticalPulseRouter(optical, controller, soundEffects),
                IPhotoFinishClock photoFinish => new PhotoFinishPulseRouter(photoFinish, controller, soundEffects),
                ICompetitionClock competition => new CompetitionClockPulseRouter(competition, controller, soundEffects),
                // Devices that give no pulses of their own (the application clock) get a router that
                // never raises.
                _ => new IdlePulseRouter(device, controller, soundEffects),
            };
        }

        /// <summary>
        /// A pulse of this clock and the controller's competition; with a competitor given, the
        /// race number is that competitor's start number. The admission generation is taken now,
        /// when the pulse arrives.
        /// </summary>
        protected RawPulse CreatePulse(PulseTypes type, decimal time, string rawData, IRace race)
        {
            var pulse = new RawPulse
            {
                ClockId = Device.ClockId,
                CompetitionId = Controller.Competition?.CompetitionId ?? 0,
                Type = type,
                RawTime = time,
                RawData = rawData,
                CompetitorId = race?.CompetitorId,
                RaceNumber = race?.StartNumber,
            };
            if (Controller is IClockRacePulseAdmission admission)
                pulse.AdmissionGeneration = admission.CapturePulse(type);
            return pulse;
        }

        /// <summary>
        /// A start pulse goes to the lowest start number still waiting to start.
        /// </summary>
        protected RawPulse CreateStartPulse(decimal time, string rawData)
        {
            var pulse = CreatePulse(PulseTypes.Start, time, rawData, null);
            pulse.RaceNumber = Controller.Races.Where(x => x.State == RaceStates.Starting)
                .Select(x => (int?)x.StartNumber).Min();
            SoundEffects?.PlaySound(SkatingSounds.Start);
            return pulse;
        }

        protected IRace FindRaceByCnr(int cnr) => Controller.Races.FirstOrDefault(x => x.CNR == cnr);

        protected void RaiseOnPulse(RawPulse pulse)
        {
            if (!IsDisposed)
                OnPulse?.Invoke(this, pulse);
        }

        public void Dispose()
        {
            if (IsDisposed)
                return;
            IsDisposed = true;
            Unsubscribe();
        }

        protected abstract void Unsubscribe();

        private sealed class IdlePulseRouter : BasePulseRouter
        {
            public IdlePulseRouter(ITimingDevice device, IRaceController controller, ISoundEffectService soundEffects)
                : base(device, controller, soundEffects)
            {
            }

            protected override void Unsubscribe()
            {
            }
        }
    }
}
