using System;
using System.Collections.Generic;
using System.Linq;

namespace FenraTor.Dialog.Modules.CompetitionModule.ViewModels;

/// <summary>
/// The choices a draw row offers: every candidate not yet picked by another row. The row's own
/// pick stays in its list so the picker can still show it.
/// </summary>
public static class DrawCandidateFilter
{
    public static List<TCandidate> GetAvailable<TCandidate, TRow>(IEnumerable<TCandidate> candidates, IEnumerable<TRow> rows,
        TRow currentRow, Func<TRow, TCandidate> pickOf) where TCandidate : class where TRow : class
    {
        var taken = new HashSet<TCandidate>(rows.Where(row => !ReferenceEquals(row, currentRow)).Select(pickOf).Where(x => x != null));
        return candidates.Where(x => x != null && !taken.Contains(x)).Distinct().ToList();
    }
}
