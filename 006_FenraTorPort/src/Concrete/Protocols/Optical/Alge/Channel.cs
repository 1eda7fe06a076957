/*
 * Nine channels, C0 to C8, valued 0 to 8 by position.
 */
using FenraTor.Port.Concrete.Protocols.Optical.Microgate;

namespace FenraTor.Port.Concrete.Protocols.Optical.Alge
{
    public enum Channel
    {
        C0, C1, C2, C3, C4, C5, C6, C7, C8,
    }
}
