using System;

namespace FenraTor.RaceController.Models
{
    /// <summary>
    /// What the stored clock evidence of an elimination looked like: counts and latest changes of
    /// clock results and laps, and the clocks' revision sum. Equal values mean nothing changed.
    /// </summary>
    public sealed record EliminationEvidenceFingerprint(
        int ClockResultCount,
        DateTime? ClockResultModified,
        int ClockLapCount,
        DateTime? ClockLapModified,
        long RevisionSum);
}
