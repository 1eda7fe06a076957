/*
 * Channel entry for REI-2 inputs, with the offset starting at zero.
 */
namespace FenraTor.Port.Concrete.Protocols.Optical.Microgate;

public class Rei2Input : OpticalInput<Channel>
{
    public Rei2Input()
    {
        Offset = 0;
    }
}
