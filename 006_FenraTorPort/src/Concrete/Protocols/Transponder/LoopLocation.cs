using FenraTor.Port.Abstract;
using static FenraTor.Port.Concrete.Protocols.Transponder.LoopLocation;

namespace FenraTor.Port.Concrete.Protocols.Transponder
{
    /// <summary>
    /// Loop positions: F1 to F3 are finish loops and L1 to L12 are lap loops; the ordinal follows
    /// this order, so reordering changes stored values.
    /// </summary>
    public enum LoopLocation
    {
        F1,    // Finish1地点
        F2,    // Finish2地点
        F3,    // Finish3地点
        L1,    // Lap1地点
        L2,    // Lap2地点
        L3,    // Lap3地点
        L4,    // Lap4地点
        L5,    // Lap5地点
        L6,    // Lap6地点
        L7,    // Lap7地点
        L8,    // Lap8地点
        L9,    // Lap9地点
        L10,   // Lap10地点
        L11,   // Lap11地点
        L12,   // Lap12地点
        Uknown,   // no loop (e.g. photo-finish passings)
    }
}
