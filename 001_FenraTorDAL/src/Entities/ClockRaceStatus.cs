using FenraTor.DAL.Resources.I18N;

namespace FenraTor.DAL.Entities
{
    /// <summary>
    /// Enum which represents clock race status
    /// </summary>
    public enum ClockRaceStatus
    {
        /// <summary>
        /// Only these three states exist; a stopped race can still hold partial times.
        /// </summary>
        AwaitingStart, // No race times
        Running, // Race started but not finished, maybe some race times
        Stopped, // Race stopped, maybe some race times
    }
}
