using FenraTor.Port.Abstract;

namespace FenraTor.Port.Concrete.Protocols.Scg
{
    /// <summary>
    /// Phase of the running time: at start, while running, and at finish.
    /// </summary>
    public enum ScgRunningTimeStatus
    {
        Start,
        Running,
        Finish,
        // Appended for the scoreboard (009): the false start and penalty displays of its timing rows.
        FalseStart,
        Penalty
    }
}
