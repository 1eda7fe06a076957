/*
 * Pulse event data that adds the input's trigger type to the base time and raw message.
 */
using System.Diagnostics.CodeAnalysis;

namespace FenraTor.Port.Concrete.Protocols.Optical;

public class OpticalPulseEventArgs : PulseEventArgs
{
    public OpticalPulseEventArgs(TriggerType triggerType, decimal time, string rawData) : base(time, rawData)
    {
        TriggerType = triggerType;
    }
        
    public TriggerType TriggerType { get; }
}
