using FenraTor.DAL.Resources.I18N;

namespace FenraTor.DAL.Entities
{
    /// <summary>
    /// Enum of pulse types, used for photofinish
    /// </summary>
    public enum PulseTypes
    {
        // Handled by the photofinish clock
        Start,
        Passing,
        Intermediate,

        // Manual inputs
        ManualStart,
        ManualPassing,

        // Appended for the race controller (012): no device pulse of this version has them.
        Unknown,
        StartAndFinish,
        DistanceFinish,
        Heartbeat
    }
}
