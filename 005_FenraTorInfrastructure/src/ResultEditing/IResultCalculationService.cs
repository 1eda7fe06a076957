/*
 * Holds the data passed into and out of a result calculation. A request names the competition, an
 * optional result, a mode, an origin and a context. The context carries distance, lap,
 * skater-count and precision settings together with result ids, clocks and elimination rounds. The
 * outcome returns a status, a commit flag, canonical results and issues. Every property is
 * init-only, so each object is fixed once its initializer finishes.
 */
namespace FenraTor.Infrastructure.ResultEditing;

using System;
using System.Collections.Generic;

public sealed class ResultCalculationRequest
{
    public int CompetitionId { get; init; }

    public int? ResultId { get; init; }

    public ResultCalculationMode Mode { get; init; }

    public ResultCalculationOrigin Origin { get; init; }

    public ResultCalculationContext Context { get; init; }

    /// <summary>
    /// Timestamp of the last lap row read into this context.
    /// </summary>
    public DateTime? LastLapUpdate { get; init; }

    /// <summary>
    /// Timestamp of the last result row read into this context.
    /// </summary>
    public DateTime? LastResultUpdate { get; init; }
}

public sealed class ResultCalculationContext
{
    /// <summary>
    /// List fields start as empty arrays, so a list property left out of the initializer reads as
    /// an empty list rather than null.
    /// </summary>
    private IReadOnlyList<int> _resultIds = Array.Empty<int>();

    private IReadOnlyList<EditorClock> _clocks = Array.Empty<EditorClock>();

    private IReadOnlyList<EditorEliminationRound> _rounds =
        Array.Empty<EditorEliminationRound>();

    public int CompetitionId { get; init; }

    public string DistanceId { get; init; }

    public decimal TotalLaps { get; init; }

    public bool IsMasterClock { get; init; }

    public int StartingSkaterCount { get; init; }

    public int FinalistCount { get; init; }

    public IReadOnlyList<int> ResultIds
    {
        get => _resultIds;
        // Each list setter stores what EditorLists.Copy returns for the assigned value, not the
        // value itself.
        init => _resultIds = EditorLists.Copy(value);
    }

    public IReadOnlyList<EditorClock> Clocks
    {
        get => _clocks;
        init => _clocks = EditorLists.Copy(value);
    }

    public IReadOnlyList<EditorEliminationRound> Rounds
    {
        get => _rounds;
        init => _rounds = EditorLists.Copy(value);
    }

    /// <summary>
    /// Defaults to 2 when the initializer does not set it.
    /// </summary>
    public int LapTimePrecision { get; init; } = 2;
}

public sealed class ResultCalculationOutcome
{
    private IReadOnlyList<EditorCanonicalResult> _results =
        Array.Empty<EditorCanonicalResult>();

    private IReadOnlyList<ResultEditorIssue> _issues =
        Array.Empty<ResultEditorIssue>();

    public int CompetitionId { get; init; }

    public EditorOperationStatus Status { get; init; }

    public bool Committed { get; init; }

    public IReadOnlyList<EditorCanonicalResult> Results
    {
        get => _results;
        init => _results = EditorLists.Copy(value);
    }

    public IReadOnlyList<ResultEditorIssue> Issues
    {
        get => _issues;
        init => _issues = EditorLists.Copy(value);
    }
}
