/*
 * Maps each race cue to a Windows system sound and plays it only while the matching option is on,
 * checking that option on every call. Cues with their switch off, and any cue with no case, play
 * nothing.
 */
using System;
using System.Media;
using FenraTor.Infrastructure.Interfaces;

namespace FenraTor.RaceController.Services
{
    /// <summary>
    /// Plays the race cues with the system sounds, each only while its switch in the options is on.
    /// </summary>
    public class SoundEffectService : ISoundEffectService
    {
        private readonly IFenraTorContext _appContext;

        public SoundEffectService(IFenraTorContext appContext)
        {
            _appContext = appContext;
        }

        public void PlaySound(SkatingSounds sound)
        {
            // SystemSounds exists only on Windows; on any other platform every cue is silent.
            if (!OperatingSystem.IsWindows())
                return;
            switch (sound)
            {
                case SkatingSounds.Start when _appContext.StartSoundEffect:
                    SystemSounds.Asterisk.Play();
                    break;
                // The when guard covers both lane cues together.
                case SkatingSounds.InnerLane or SkatingSounds.OuterLane when _appContext.PassingSoundEffect:
                    SystemSounds.Beep.Play();
                    break;
                case SkatingSounds.FinalLap when _appContext.FinalLapSoundEffect:
                    SystemSounds.Exclamation.Play();
                    break;
            }
        }
    }
}
