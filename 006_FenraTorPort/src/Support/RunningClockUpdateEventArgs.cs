namespace FenraTor.Port.Support
{
    /// <summary>
    /// One tick of a <see cref="SystemTimeRunningClock"/>.
    /// </summary>
    public class RunningClockUpdateEventArgs : EventArgs
    {
        public RunningClockUpdateEventArgs(decimal rawTime)
        {
            RawTime = rawTime;
        }

        public decimal RawTime { get; }
    }
}
