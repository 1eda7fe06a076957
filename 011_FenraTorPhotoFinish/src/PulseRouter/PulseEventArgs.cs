/*
 * Carries the routed Pulse to PulseReceived subscribers.
 */
using FenraTor.DAL.Entities;

namespace FenraTor.PhotoFinish.PulseRouter;

public class PulseEventArgs :EventArgs
{
    public Pulse? Pulse { get; set; }
}
