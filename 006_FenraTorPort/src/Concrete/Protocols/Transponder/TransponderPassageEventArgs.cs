namespace FenraTor.Port.Concrete.Protocols.Transponder
{
    /// <summary>
    /// A transponder passing (or, with no loop and code, a start pulse) with the loop it was read
    /// on, the chip code and, where the system reports them, signal strength and hits.
    /// </summary>
    public class TransponderPassageEventArgs : PulseEventArgs
    {
        public TransponderPassageEventArgs(TransponderLoop loop, string transponderCode, decimal time, string rawData, int? signal = null, int? hits = null)
            : base(time, rawData)
        {
            Loop = loop;
            TransponderCode = transponderCode;
            Signal = signal;
            Hits = hits;
        }

        public TransponderLoop Loop { get; }

        public string TransponderCode { get; }

        public int? Signal { get; }

        public int? Hits { get; }
    }
}
