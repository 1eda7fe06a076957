/*
 * Adds start pulse and passage events to the common timing device members.
 */
using System;
using FenraTor.Port.Concrete.Protocols;
using FenraTor.Port.Concrete.Protocols.Competition;

namespace FenraTor.Port.Abstract
{
    public interface ICompetitionClock
        : ITimingDevice
    {
        event EventHandler<PulseEventArgs> StartPulse;

        event EventHandler<CompetitionClockPassageEventArgs> Passing;
    }
}
