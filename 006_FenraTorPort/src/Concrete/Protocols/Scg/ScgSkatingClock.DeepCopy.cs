using FenraTor.Port.Abstract;

namespace FenraTor.Port.Concrete.Protocols.Scg
{
    public partial class ScgSkatingClock
    {
        /// <summary>
        /// A second clock could not bind the same local UDP port, so the copy shares the port and
        /// its state, as ResultTv and VantagePhoto copies do.
        /// </summary>
        public ITimingDevice DeepCopy() => (ScgSkatingClock)MemberwiseClone();
    }
}
