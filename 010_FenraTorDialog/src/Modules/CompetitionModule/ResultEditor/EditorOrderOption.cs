/*
 * Offers the sort choices for the result editor, plus a comparer that orders competitor results
 * and per-clock rows by the chosen key. Ties fall through number, race number, result id, clock
 * priority and clock id in that order.
 */
using System;
using System.Collections;
using FenraTor.Infrastructure.ResultEditing;

namespace FenraTor.Dialog.Modules.CompetitionModule.ResultEditor;

public sealed class EditorOrderOption(EditorOrder value) {
    public EditorOrder Value { get; } = value;
    public string Name => EditorText.Get(Value == EditorOrder.Cnr ? "ResultEditorNumber" : Value == EditorOrder.StartOrder ? "ResultEditorStartOrder" : "ResultEditorRank");
}

internal sealed class EditorOrdering(EditorOrder order) : IComparer {
    private readonly EditorOrder _order = order;
    public int Compare(object a, object b) {
        var x = Key(a); var y = Key(b);
        // StartOrder sorts by race number; for example, two rows with equal rank then compare by
        // number.
        int result = _order == EditorOrder.Rank ? x.Item1.CompareTo(y.Item1)
            : _order == EditorOrder.Cnr ? x.Item2.CompareTo(y.Item2) : x.Item3.CompareTo(y.Item3);
        if (result != 0) return result;
        if ((result = x.Item2.CompareTo(y.Item2)) != 0) return result;
        if ((result = x.Item3.CompareTo(y.Item3)) != 0) return result;
        if ((result = x.Item4.CompareTo(y.Item4)) != 0) return result;
        if ((result = x.Item5.CompareTo(y.Item5)) != 0) return result;
        return x.Item6.CompareTo(y.Item6);
    }
    /// <summary>
    /// A missing rank becomes int.MaxValue and sorts last; competitor results use 0 for priority
    /// and clock id, and any other object throws.
    /// </summary>
    internal static (int, int, int, int, int, int) Key(object value) => value switch {
        EditorCanonicalResult r => (r.Rank ?? int.MaxValue, r.Number, r.RaceNumber, r.ResultId, 0, 0),
        ClockResultEditorRow r => (r.Rank ?? int.MaxValue, r.Number, r.RaceNumber, r.ResultId, r.Priority, r.ClockId),
        _ => throw new ArgumentException("Unsupported result row.")
    };
}
