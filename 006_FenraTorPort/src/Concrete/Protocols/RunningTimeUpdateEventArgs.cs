namespace FenraTor.Port.Concrete.Protocols
{
    /// <summary>
    /// A running time reported by a device, on the same scale as its pulse times.
    /// </summary>
    public class RunningTimeUpdateEventArgs : EventArgs
    {
        public RunningTimeUpdateEventArgs(decimal time)
        {
            Time = time;
        }

        public decimal Time { get; }
    }
}
