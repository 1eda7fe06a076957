/*
 * Per-channel optical input settings: trigger type, time offset, and a channel of device-specific
 * type.
 */
namespace FenraTor.Port.Concrete.Protocols.Optical;

public abstract class OpticalInput<T>
{
    public TriggerType TriggerType { get; set; }
    public decimal Offset { get; set; }
    public T? Channel { get; set; }
}
