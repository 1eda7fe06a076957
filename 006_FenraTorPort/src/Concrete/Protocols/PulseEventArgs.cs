namespace FenraTor.Port.Concrete.Protocols
{
    /// <summary>
    /// A timed pulse from a device: Time on the device's own scale, RawData as the device sent it.
    /// </summary>
    public class PulseEventArgs : EventArgs
    {
        public PulseEventArgs(decimal time, string rawData)
        {
            Time = time;
            RawData = rawData;
        }

        public decimal Time { get; }

        public string RawData { get; }
    }
}
