/*
 * Carries a raw pulse together with the race it was matched to and the lap it produced, where Lap
 * may be null.
 */
using FenraTor.RaceController.Interfaces;
using FenraTor.RaceController.Models;
using FenraTor.RaceController.PulseRouters;

namespace FenraTor.RaceController.Support
{
    public class ProcessedPulseEventArgs
    {
        public ProcessedPulseEventArgs(RawPulse pulse, IRace race, RaceLap? lap)
        {
            Pulse = pulse;
            Race = race;
            Lap = lap;
        }
        public RaceLap? Lap { get;  }
        public RawPulse Pulse { get; }
        public IRace Race { get; }
    }
}
