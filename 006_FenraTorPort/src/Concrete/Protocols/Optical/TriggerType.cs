/*
 * Tells what an optical trigger stands for: the start, the inner lane or the outer lane.
 */
using System.Diagnostics.CodeAnalysis;
using FenraTor.Port.Abstract;
using FenraTor.Port.Concrete.Protocols.Optical.Alge;
using FenraTor.Port.Concrete.Protocols.Optical.Microgate;

namespace FenraTor.Port.Concrete.Protocols.Optical
{
    public enum TriggerType
    {
        Start,
        Innerlane,
        OuterLane,
    }
}
