/*
 * Adds transponder passage and start pulse events to the common timing device members.
 */
using System;
using FenraTor.Port.Concrete.Protocols;
using FenraTor.Port.Concrete.Protocols.Transponder;

namespace FenraTor.Port.Abstract
{
    public interface ITransponderClock
        : ITimingDevice
    {
        event EventHandler<TransponderPassageEventArgs> Passing;

        event EventHandler<PulseEventArgs> StartPulse;
    }
}
