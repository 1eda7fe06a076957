/*
 * Race lifecycle states: starting, racing, paused and finished.
 */
namespace FenraTor.RaceController.Interfaces
{
    public enum RaceStates
    {
        Starting,
        Racing,
        Pause,
        Finished
    }
}
