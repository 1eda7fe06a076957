/*
 * Wraps one page of pulse rows, whether more rows follow, and a cursor built from the last row,
 * which is null when the page is empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FenraTor.RaceController.ViewModels;

namespace FenraTor.RaceController.Models
{
    public sealed class PulseHistoryPage
    {
        public const int PageSize = 100;
        public PulseHistoryPage(IReadOnlyList<PulseRowViewModel> rows, bool hasMore)
        { Rows = rows ?? throw new ArgumentNullException(nameof(rows)); HasMore = hasMore; var last = rows.LastOrDefault(); Cursor = last == null ? null : new PulseHistoryCursor(last.Created, last.PulseId); }
        /// <summary>
        /// Callers pass up to PageSize plus one rows: with 101 candidates the page keeps 100 and
        /// HasMore is true, while with exactly 100 HasMore is false.
        /// </summary>
        internal static PulseHistoryPage FromCandidates(IReadOnlyList<PulseRowViewModel> candidates) { return new PulseHistoryPage(candidates.Take(PageSize).ToArray(), candidates.Count > PageSize); }
        public IReadOnlyList<PulseRowViewModel> Rows { get; }
        public bool HasMore { get; }
        public PulseHistoryCursor Cursor { get; }
    }
}
