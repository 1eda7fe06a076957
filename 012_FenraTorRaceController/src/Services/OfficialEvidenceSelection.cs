/*
 * Picks one official lap, or one completed result, from competing clock candidates. The lowest
 * ClockPriority value wins. Within that best group, a caller-selected id is honoured; otherwise
 * the earliest Created wins, then the lowest id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FenraTor.RaceController.Models;

namespace FenraTor.RaceController.Services
{
    public static class OfficialEvidenceSelection
    {
        public static OfficialClockLapCandidate SelectLap(IReadOnlyList<OfficialClockLapCandidate> candidates, int? selectedClockLapId)
        {
            if (candidates == null) { throw new ArgumentNullException(nameof(candidates)); }
            if (candidates.Count == 0) { return null; }
            var bestPriority = candidates.Min(x => x.ClockPriority);
            var alternatives = candidates.Where(x => x.ClockPriority == bestPriority).ToList();
            // A selected id that belongs to a worse-priority candidate is ignored. For example,
            // with priorities 1, 1 and 2 and the id on the 2, the earlier of the two 1s is
            // returned.
            var selected = alternatives.FirstOrDefault(x => x.ClockLapId == selectedClockLapId);
            return selected ?? alternatives.OrderBy(x => x.Created).ThenBy(x => x.ClockLapId).First();
        }

        public static OfficialClockResultCandidate SelectCompletedResult(IReadOnlyList<OfficialClockResultCandidate> candidates, int? selectedClockResultId)
        {
            if (candidates == null) { throw new ArgumentNullException(nameof(candidates)); }
            // Only candidates with a Status value count as completed, so this returns null when
            // candidates exist but none has a Status.
            var completed = candidates.Where(x => x.Status.HasValue).ToList();
            if (completed.Count == 0) { return null; }
            var bestPriority = completed.Min(x => x.ClockPriority);
            var alternatives = completed.Where(x => x.ClockPriority == bestPriority).ToList();
            var selected = alternatives.FirstOrDefault(x => x.ClockResultId == selectedClockResultId);
            return selected ?? alternatives.OrderBy(x => x.Created).ThenBy(x => x.ClockResultId).First();
        }
    }
}
