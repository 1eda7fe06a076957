/*
 * Delegate for pulse handlers, receiving the sender and the raw pulse.
 */
using FenraTor.RaceController.PulseRouters;

namespace FenraTor.RaceController.Interfaces
{
    public delegate void ProcessPulseHandler(object sender, RawPulse pulse);
}
