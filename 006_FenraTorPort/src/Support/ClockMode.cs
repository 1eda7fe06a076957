/*
 * Two clock modes, DayTimeClock valued 0 and StopWatch valued 1; DayTimeClock is the default
 * value.
 */
namespace FenraTor.Port.Support
{
    public enum ClockMode
    {
        DayTimeClock,
        StopWatch,
    }
}
