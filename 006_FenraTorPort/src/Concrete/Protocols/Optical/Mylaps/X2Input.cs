/*
 * Optical input whose channel is an integer, created with zero offset.
 */
using System.Runtime.CompilerServices;
using FenraTor.Port.Annotations;

namespace FenraTor.Port.Concrete.Protocols.Optical.Mylaps;

public class X2Input : OpticalInput<int>
{
    public X2Input()
    {
        Offset = 0;
    }
}
