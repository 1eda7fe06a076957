using FenraTor.Port.Concrete.Protocols.Transponder;

namespace FenraTor.RaceController.PulseRouters
{
    /// <summary>
    /// One transponder read as shown in the transponder monitor: chip, loop, and the competitor it
    /// is assigned to (null when unassigned or not racing).
    /// </summary>
    public class TransponderInfo
    {
        public string TransponderId { get; set; }
        public string TransponderCode { get; set; }
        public TransponderLoop Loop { get; set; }
        public int? Cnr { get; set; }
        public int? CompetitorId { get; set; }
        public int? Hits { get; set; }
        public int? SignalStrength { get; set; }
        public decimal RawTime { get; set; }
    }
}
