/*
 * Plays one of a fixed set of skating sounds: start, inner lane, outer lane or final lap.
 */
namespace FenraTor.RaceController.Services
{
    public interface ISoundEffectService
    {
        void PlaySound(SkatingSounds sound);
    }

    public enum SkatingSounds
    {
        Start,
        InnerLane,
        OuterLane,
        FinalLap
    }
}
