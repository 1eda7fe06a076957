/*
 * Four channels, START, LAP, STOP and AUX, valued 0 to 3.
 */
namespace FenraTor.Port.Concrete.Protocols.Optical.Microgate
{
    public enum Channel
    {
        START, LAP, STOP, AUX
    }
}
