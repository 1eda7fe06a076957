/*
 * Data shapes for saving measurement edits: a MeasurementEditBatch groups status changes, passing
 * times, lap deletions and result resets for one competition, each keyed by result, clock and
 * optional lap number and carrying the clock result or lap as it was loaded. A
 * MeasurementSaveOutcome reports the status, whether the save committed, an optional new snapshot
 * and any issues.
 */
using FenraTor.DAL.Abstract;

namespace FenraTor.Infrastructure.ResultEditing;

/// <summary>
/// Record struct value equality compares the key by its three fields, so it works as a dictionary
/// key; a null LapNumber equals only another null.
/// </summary>
public readonly record struct MeasurementRowKey(int ResultId, int ClockId, decimal? LapNumber);

public sealed class MeasurementEditBatch
{
    public int EventId { get; init; }
    public int CompetitionId { get; init; }
    /// <summary>
    /// null! only silences nullable warnings; the value stays null unless the initializer sets it.
    /// </summary>
    public EditorConfigurationBaseline Configuration { get; init; } = null!;
    public IReadOnlyList<ClockStatusEdit> Statuses
    {
        get => _statuses;
        init => _statuses = EditorLists.Copy(value);
    }
    public IReadOnlyList<ClockPassingEdit> Passings
    {
        get => _passings;
        init => _passings = EditorLists.Copy(value);
    }
    public IReadOnlyList<ClockLapDeletion> Deletions
    {
        get => _deletions;
        init => _deletions = EditorLists.Copy(value);
    }
    public IReadOnlyList<ClockResultReset> Resets
    {
        get => _resets;
        init => _resets = EditorLists.Copy(value);
    }

    private IReadOnlyList<ClockStatusEdit> _statuses = Array.Empty<ClockStatusEdit>();
    private IReadOnlyList<ClockPassingEdit> _passings = Array.Empty<ClockPassingEdit>();
    private IReadOnlyList<ClockLapDeletion> _deletions = Array.Empty<ClockLapDeletion>();
    private IReadOnlyList<ClockResultReset> _resets = Array.Empty<ClockResultReset>();
}

public sealed class ClockStatusEdit
{
    public MeasurementRowKey Key { get; init; }
    public EditorClockResult Baseline { get; init; } = null!;
    public ResultStatus? Status { get; init; }
}

public sealed class ClockPassingEdit
{
    public MeasurementRowKey Key { get; init; }
    public EditorClockResult ResultBaseline { get; init; } = null!;
    /// <summary>
    /// Nullable here, while ClockLapDeletion requires a lap baseline.
    /// </summary>
    public EditorClockLap? LapBaseline { get; init; }
    public decimal PassageTime { get; init; }
    public bool IsResultTimeTarget { get; init; }
}

public sealed class ClockLapDeletion
{
    public MeasurementRowKey Key { get; init; }
    public EditorClockResult ResultBaseline { get; init; } = null!;
    public EditorClockLap LapBaseline { get; init; } = null!;
}

public sealed class ClockResultReset
{
    public MeasurementRowKey Key { get; init; }
    public EditorClockResult Baseline { get; init; } = null!;
}

public sealed class MeasurementSaveOutcome
{
    public EditorOperationStatus Status { get; init; }
    public bool Committed { get; init; }
    public ResultEditorSnapshot? Snapshot { get; init; }
    public IReadOnlyList<ResultEditorIssue> Issues
    {
        get => _issues;
        init => _issues = EditorLists.Copy(value);
    }

    private IReadOnlyList<ResultEditorIssue> _issues = Array.Empty<ResultEditorIssue>();
}

public sealed class ResultEditorIssue
{
    public string Code { get; init; } = null!;
    public string Message { get; init; } = null!;
    /// <summary>
    /// Key and the lap ids are optional, so an issue need not point at a single row.
    /// </summary>
    public MeasurementRowKey? Key { get; init; }
    public int? ClockLapId { get; init; }
    public int? PreviousClockLapId { get; init; }
    public EditorClockResult? CurrentResult { get; init; }
    public EditorClockLap? CurrentLap { get; init; }
}

internal static class EditorLists
{
    /// <summary>
    /// Null input becomes an empty list, and the items are copied into a new array behind a
    /// read-only wrapper, so later changes to the caller's collection do not show through. Together
    /// with the empty-array defaults, every list property is non-null.
    /// </summary>
    public static IReadOnlyList<T> Copy<T>(IEnumerable<T>? values) =>
        Array.AsReadOnly((values ?? Enumerable.Empty<T>()).ToArray());
}
