/*
 * Optical input keyed by Channel; the constructor starts every instance with a zero time offset.
 */
using System.Runtime.Serialization.Formatters;
using System.Text.Json.Serialization;

namespace FenraTor.Port.Concrete.Protocols.Optical.Alge
{
    public class AlgeInput : OpticalInput<Channel>
    {
        public AlgeInput() : base()
        {
            Offset = 0;
        }
    }
}
