/*
 * An init-only record of one clock lap reading: result, lap number, clock priority, passage time
 * and creation time.
 */
using System;

namespace FenraTor.RaceController.Models
{
    public sealed class OfficialClockLapCandidate
    {
        public int ClockLapId { get; init; }
        public int ResultId { get; init; }
        public int Number { get; init; }
        public int ClockPriority { get; init; }
        public decimal PassageTime { get; init; }
        public DateTime Created { get; init; }
    }
}
