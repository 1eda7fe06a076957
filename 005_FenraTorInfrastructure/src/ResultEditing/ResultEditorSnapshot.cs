/*
 * Read-only model of a competition as the result editor sees it: a ResultEditorSnapshot combines a
 * configuration baseline, clocks, canonical results with their laps and per-clock results with
 * their laps, plus any issues. Every type exposes only get and init accessors, and every list is
 * copied on init through EditorLists.Copy, so values cannot be changed through these types once
 * built.
 */
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;

namespace FenraTor.Infrastructure.ResultEditing;

public sealed class EditorCompetition
{
    public int CompetitionId { get; init; }
    public int EventId { get; init; }
    public string Name { get; init; } = null!;
}

public sealed class EditorClock
{
    public int ClockId { get; init; }
    public int Priority { get; init; }
    public string Name { get; init; } = null!;
    public ClockTypes ClockType { get; init; } = ClockTypes.Unkown;
    /// <summary>
    /// With ClockId 0 the plain Name is shown; otherwise the type and id, e.g. ClockType Unkown
    /// with ClockId 5 gives "Unknown - ID: 5".
    /// </summary>
    public string SourceLabel => ClockId == 0 ? Name : $"{(ClockType == ClockTypes.Unkown ? "Unknown" : ClockType.ToString())} - ID: {ClockId}";
}

public sealed class EditorEliminationRound
{
    public int Sequence { get; init; }
    public int EliminationLap { get; init; }
    public int PlannedEliminationCount { get; init; }
}

public sealed class EditorResultIdentity
{
    /// <summary>
    /// Participants in the configuration baseline use this reduced identity, while full per-result
    /// data lives in EditorCanonicalResult.
    /// </summary>
    public int ResultId { get; init; }
    public int CompetitorId { get; init; }
    public int RaceNumber { get; init; }
}

public sealed class EditorConfigurationBaseline
{
    public string DistanceId { get; init; } = null!;
    /// <summary>
    /// Stored as decimal here, while EffectiveRaceDistance.TotalLaps is an int.
    /// </summary>
    public decimal TotalLaps { get; init; }
    /// <summary>
    /// MeasurementEditBatch.Configuration carries this whole baseline, these timestamps included,
    /// along with the edits.
    /// </summary>
    public DateTime CompetitionModified { get; init; }
    public DateTime? EliminationModified { get; init; }
    public int StartingSkaterCount { get; init; }
    public int FinalistCount { get; init; }
    /// <summary>
    /// Each list is copied on init; leaving one out gives an empty list, never null.
    /// </summary>
    public IReadOnlyList<EditorEliminationRound> Rounds { get => _rounds; init => _rounds = EditorLists.Copy(value); }
    public IReadOnlyList<EditorClock> Clocks { get => _clocks; init => _clocks = EditorLists.Copy(value); }
    public IReadOnlyList<int> ResultIds { get => _resultIds; init => _resultIds = EditorLists.Copy(value); }
    public IReadOnlyList<EditorResultIdentity> Participants { get => _participants; init => _participants = EditorLists.Copy(value); }

    private IReadOnlyList<EditorEliminationRound> _rounds = Array.Empty<EditorEliminationRound>();
    private IReadOnlyList<EditorClock> _clocks = Array.Empty<EditorClock>();
    private IReadOnlyList<int> _resultIds = Array.Empty<int>();
    private IReadOnlyList<EditorResultIdentity> _participants = Array.Empty<EditorResultIdentity>();
}

public sealed class ResultEditorSnapshot
{
    public int EventId { get; init; }
    public int CompetitionId { get; init; }
    /// <summary>
    /// Defaults to 2 when the initializer does not set it.
    /// </summary>
    public int LapTimePrecision { get; init; } = 2;
    public EditorConfigurationBaseline Configuration { get; init; } = null!;
    /// <summary>
    /// Separate from Configuration.Clocks; nothing in the type ties the two lists together.
    /// </summary>
    public IReadOnlyList<EditorClock> Clocks { get => _clocks; init => _clocks = EditorLists.Copy(value); }
    public IReadOnlyList<EditorCanonicalResult> Results { get => _results; init => _results = EditorLists.Copy(value); }
    public IReadOnlyList<EditorClockResult> ClockResults { get => _clockResults; init => _clockResults = EditorLists.Copy(value); }
    public IReadOnlyList<ResultEditorIssue> Issues { get => _issues; init => _issues = EditorLists.Copy(value); }

    private IReadOnlyList<EditorClock> _clocks = Array.Empty<EditorClock>();
    private IReadOnlyList<EditorCanonicalResult> _results = Array.Empty<EditorCanonicalResult>();
    private IReadOnlyList<EditorClockResult> _clockResults = Array.Empty<EditorClockResult>();
    private IReadOnlyList<ResultEditorIssue> _issues = Array.Empty<ResultEditorIssue>();
}

public sealed class EditorCanonicalResult
{
    /// <summary>
    /// One row per result with its rank, status, time and flags; each of its laps can name the
    /// clock lap and clock it came from.
    /// </summary>
    public int ResultId { get; init; }
    public int CompetitorId { get; init; }
    public int Number { get; init; }
    public int RaceNumber { get; init; }
    public string Name { get; init; } = null!;
    public int? Rank { get; init; }
    public ResultStatus? Status { get; init; }
    public decimal? Time { get; init; }
    public decimal? TimeBehind { get; init; }
    public int? SprintPoints { get; init; }
    /// <summary>
    /// UsedClockResultId and SelectedClockResultId are independent nullable ids; nothing here
    /// requires them to match or to name an entry in the snapshot's ClockResults.
    /// </summary>
    public int? UsedClockResultId { get; init; }
    public string? UsedClockName { get; init; }
    public string? SourceLabel { get; init; }
    public int? SelectedClockResultId { get; init; }
    public bool IsLapped { get; init; }
    public bool Fall { get; init; }
    public bool IsManualTime { get; init; }
    public IReadOnlyList<EditorCanonicalLap> Laps { get => _laps; init => _laps = EditorLists.Copy(value); }

    private IReadOnlyList<EditorCanonicalLap> _laps = Array.Empty<EditorCanonicalLap>();
}

public sealed class EditorCanonicalLap
{
    public int LapId { get; init; }
    public int ResultId { get; init; }
    public decimal Number { get; init; }
    public decimal PassageTime { get; init; }
    public decimal Time { get; init; }
    public int? SprintPoints { get; init; }
    public int? ClockLapId { get; init; }
    public int? ClockId { get; init; }
    public string? ClockName { get; init; }
    public string? SourceLabel { get; init; }
}

public sealed class EditorClockResult
{
    public int ClockResultId { get; init; }
    public int ResultId { get; init; }
    public int ClockId { get; init; }
    public DateTime Created { get; init; }
    public DateTime Modified { get; init; }
    /// <summary>
    /// Defaults to true, unlike the other flags, so it reads false only when an initializer sets it
    /// that way.
    /// </summary>
    public bool LapsLoaded { get; init; } = true;
    public decimal? Time { get; init; }
    public ResultStatus? Status { get; init; }
    public int? Rank { get; init; }
    public decimal? TimeBehind { get; init; }
    public IReadOnlyList<EditorClockLap> Laps { get => _laps; init => _laps = EditorLists.Copy(value); }

    private IReadOnlyList<EditorClockLap> _laps = Array.Empty<EditorClockLap>();
}

public sealed class EditorClockLap
{
    public int ClockLapId { get; init; }
    public int ClockResultId { get; init; }
    /// <summary>
    /// The pulse id, modification time and raw time are stored on each lap next to the lap's own
    /// Created and Modified.
    /// </summary>
    public int PulseId { get; init; }
    public DateTime PulseModified { get; init; }
    public decimal PulseRawTime { get; init; }
    public DateTime Created { get; init; }
    public DateTime Modified { get; init; }
    /// <summary>
    /// Decimal, the same type as MeasurementRowKey.LapNumber and EditorCanonicalLap.Number.
    /// </summary>
    public decimal Number { get; init; }
    public bool IsLap { get; init; }
    public string? Loop { get; init; }
    public decimal PassageTime { get; init; }
    public decimal Time { get; init; }
    public int? RestartLap { get; init; }
    public decimal? SegmentOffset { get; init; }
    public bool IsManual { get; init; }
}
