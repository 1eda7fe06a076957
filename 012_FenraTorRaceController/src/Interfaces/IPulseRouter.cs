/*
 * Disposable source that raises OnPulse with raw pulses.
 */
using System;

namespace FenraTor.RaceController.Interfaces
{
    public interface IPulseRouter : IDisposable
    {
        event ProcessPulseHandler OnPulse;
    }
}
