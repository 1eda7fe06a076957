/*
 * Adds an optical pulse event to the common timing device members.
 */
using FenraTor.Port.Abstract;
using FenraTor.Port.Concrete.Protocols.Optical;
using System;

namespace FenraTor.Port.Abstract
{
    public interface IOpticalClock
        : ITimingDevice
    {
        event EventHandler<OpticalPulseEventArgs> Pulse;
    }
}
