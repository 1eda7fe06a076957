/*
 * Keeps one editable row per clock result of a competition, reports whether the rows are dirty,
 * have errors or conflict, folds refreshed data from the store into them, and turns staged edits
 * into a MeasurementEditBatch. The constructor pairs each clock result with its result and clock
 * by id. MergeSources and MergeLaps update rows in place and rebuild Snapshot so its ClockResults
 * match the row baselines. MergeRefresh swaps in fresh rows but keeps dirty ones and checks them
 * against their new baselines. RebaseCorrections replays dirty edits onto a fresh session. Every
 * row's Changed is passed on through the session's Changed event.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using FenraTor.Infrastructure.ResultEditing;

namespace FenraTor.Dialog.Modules.CompetitionModule.ResultEditor;

public sealed class ResultEditorEditSession
{
    /// <summary>
    /// The configuration that BuildBatch sends. MergeRefresh replaces it only when no row is dirty,
    /// so pending edits stay tied to the configuration they were made against.
    /// </summary>
    private EditorConfigurationBaseline _configuration;

    /// <summary>
    /// The snapshot whose lap time precision edits are checked against. It follows the same rule as
    /// the configuration.
    /// </summary>
    private ResultEditorSnapshot _configurationSnapshot;

    public ResultEditorSnapshot Snapshot { get; private set; }
    /// <summary>
    /// Every row in here was first added through Add, so each already forwards its Changed event.
    /// That is why MergeRefresh can put kept dirty rows back without wiring them again.
    /// </summary>
    public ObservableCollection<ClockResultEditorRow> Sources { get; } = [];
    public bool HasConfigurationConflict { get; private set; }
    public bool IsDirty => Sources.Any(x => x.IsDirty);
    /// <summary>
    /// Only dirty rows count, so errors on rows the user has not touched do not block BuildBatch.
    /// </summary>
    public bool HasErrors => Sources.Any(x => x.IsDirty && x.HasErrors);
    public bool HasConflicts => HasConfigurationConflict || Sources.Any(x => x.HasConflict);
    public event EventHandler Changed;

    public ResultEditorEditSession(ResultEditorSnapshot snapshot)
    {
        Snapshot = snapshot ?? throw new ArgumentNullException(nameof(snapshot));
        _configuration = snapshot.Configuration;
        _configurationSnapshot = snapshot;
        foreach (var source in snapshot.ClockResults)
        {
            // Single throws if the snapshot has no matching result or clock, or has duplicates,
            // for a clock result's ids.
            Add(new ClockResultEditorRow(snapshot.Results.Single(x => x.ResultId == source.ResultId),
                snapshot.Clocks.Single(x => x.ClockId == source.ClockId), _configuration.TotalLaps, source,
                snapshot.LapTimePrecision));
        }
    }

    private void Add(ClockResultEditorRow row)
    {
        // The handler is never detached, so a row keeps forwarding for as long as it lives.
        row.Changed += (_, _) => Changed?.Invoke(this, EventArgs.Empty);
        Sources.Add(row);
    }

    /// <summary>
    /// Rows are matched by ClockResultId. Unknown sources are appended as new rows, and known ones
    /// refresh their scalar fields. New rows use Snapshot.Configuration.TotalLaps, which can differ
    /// from _configuration while edits are pending.
    /// </summary>
    public void MergeSources(System.Collections.Generic.IReadOnlyList<EditorClockResult> sources)
    {
        foreach (var source in sources)
        {
            var current = Sources.FirstOrDefault(x => x.Baseline.ClockResultId == source.ClockResultId);
            if (current is null)
            {
                Add(new ClockResultEditorRow(Snapshot.Results.Single(x => x.ResultId == source.ResultId),
                    Snapshot.Clocks.Single(x => x.ClockId == source.ClockId), Snapshot.Configuration.TotalLaps,
                    source, Snapshot.LapTimePrecision));
                continue;
            }

            current.RefreshScalar(source);
        }
        // Rebuilds the snapshot so that ClockResults always mirrors the row baselines after a
        // merge.
        Snapshot = WithSources(Snapshot);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void MergeLaps(EditorClockResult source)
    {
        // Single throws if no row has this ClockResultId.
        var target = Sources.Single(x => x.Baseline.ClockResultId == source.ClockResultId);
        target.LoadLaps(source);
        Snapshot = WithSources(Snapshot);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void UpdateOverview(ResultEditorSnapshot overview)
    {
        // Replaces the overview's ClockResults with the current row baselines, so MergeRefresh
        // builds its fresh rows from the baselines already loaded.
        var merged = WithSources(overview);
        MergeRefresh(merged);
    }

    /// <summary>
    /// Copies every snapshot field except ClockResults, which comes from the rows in their current
    /// order.
    /// </summary>
    private ResultEditorSnapshot WithSources(ResultEditorSnapshot snapshot) => new()
    {
        EventId = snapshot.EventId,
        CompetitionId = snapshot.CompetitionId,
        Configuration = snapshot.Configuration,
        LapTimePrecision = snapshot.LapTimePrecision,
        Results = snapshot.Results,
        Clocks = snapshot.Clocks,
        Issues = snapshot.Issues,
        ClockResults = Sources.Select(x => x.Baseline).ToArray()
    };

    public MeasurementEditBatch BuildBatch()
    {
        // Any error on a dirty row or any conflict stops the whole batch.
        if (HasErrors || HasConflicts)
            throw new InvalidOperationException(EditorText.Get("ResultEditorResolveErrors"));

        return new MeasurementEditBatch
        {
            EventId = Snapshot.EventId,
            CompetitionId = Snapshot.CompetitionId,
            Configuration = _configuration,
            Statuses = Sources.Where(x => !x.IsResetStaged && x.Status != x.Baseline.Status)
                .Select(x => new ClockStatusEdit
                {
                    Key = new MeasurementRowKey(x.ResultId, x.ClockId, null),
                    Baseline = x.Baseline,
                    Status = x.Status
                }).ToArray(),
            Passings = Sources.SelectMany(source => source.Laps
                .Where(lap => lap.Passing.IsDirty || lap == source.TargetLap && source.HasResultTimeEdit)
                .Select(lap => new ClockPassingEdit
                {
                    Key = new MeasurementRowKey(source.ResultId, source.ClockId, lap.Number),
                    ResultBaseline = source.Baseline,
                    LapBaseline = lap.Baseline,
                    PassageTime = lap.Passing.ParsedValue!.Value,
                    IsResultTimeTarget = lap == source.TargetLap
                })).ToArray(),
            Deletions = Sources.SelectMany(source => source.DeletedLaps.Select(lap => new ClockLapDeletion
            {
                Key = new MeasurementRowKey(source.ResultId, source.ClockId, lap.Number),
                ResultBaseline = source.Baseline,
                LapBaseline = lap
            })).ToArray(),
            Resets = Sources.Where(source => source.IsResetStaged)
                .Select(source => new ClockResultReset
                {
                    Key = new MeasurementRowKey(source.ResultId, source.ClockId, null),
                    Baseline = source.Baseline
                }).ToArray()
        };
    }

    /// <summary>
    /// The snapshot must belong to the same competition. Dirty rows survive and are compared
    /// against the new baselines; all other rows are replaced.
    /// </summary>
    public void MergeRefresh(ResultEditorSnapshot snapshot)
    {
        if (snapshot.CompetitionId != Snapshot.CompetitionId)
            throw new ArgumentException("Cannot merge a different competition.");

        var replacement = new ResultEditorEditSession(snapshot);
        var dirty = Sources.Where(x => x.IsDirty).ToArray();

        // This is recomputed on every call, so a later refresh with no dirty rows clears it. While
        // rows stay dirty, _configuration is not advanced, so the check keeps comparing against
        // the configuration the edits began from. SequenceEqual is order-sensitive: swapping the
        // priorities of two clocks counts as a conflict.
        HasConfigurationConflict = dirty.Length != 0
            && (_configuration.CompetitionModified != snapshot.Configuration.CompetitionModified
                || _configurationSnapshot.LapTimePrecision != snapshot.LapTimePrecision
                || _configuration.EliminationModified != snapshot.Configuration.EliminationModified
                || !_configuration.Clocks.Select(x => (x.ClockId, x.Priority))
                    .SequenceEqual(snapshot.Configuration.Clocks.Select(x => (x.ClockId, x.Priority)))
                || !_configuration.ResultIds.SequenceEqual(snapshot.Configuration.ResultIds)
                || !_configuration.Participants.Select(x => (x.ResultId, x.CompetitorId, x.RaceNumber))
                    .SequenceEqual(snapshot.Configuration.Participants.Select(x => (x.ResultId, x.CompetitorId, x.RaceNumber))));

        Snapshot = snapshot;
        if (dirty.Length == 0)
        {
            _configuration = snapshot.Configuration;
            _configurationSnapshot = snapshot;
        }
        Sources.Clear();
        foreach (var row in replacement.Sources)
        {
            // Dirty rows are matched by ResultId and ClockId. SingleOrDefault throws if two dirty
            // rows share that pair.
            var old = dirty.SingleOrDefault(x => x.ResultId == row.ResultId && x.ClockId == row.ClockId);
            if (old is null)
            {
                Add(row);
                continue;
            }
            // A ClockResultId of 0 is treated as having no stored record, so the row is compared
            // against null.
            old.CompareRefresh(row.Baseline.ClockResultId == 0 ? null : row.Baseline);
            Sources.Add(old);
        }
        // Dirty rows with no counterpart in the refresh are appended after the fresh rows and
        // compared against null.
        foreach (var missing in dirty.Where(x => !Sources.Contains(x)))
        {
            missing.CompareRefresh(null);
            Sources.Add(missing);
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Builds a new session from the current Snapshot and replays each dirty row's edits onto the
    /// matching fresh row. This session is left unchanged. It throws if a measurement is gone or a
    /// reset or deletion can no longer be applied.
    /// </summary>
    public ResultEditorEditSession RebaseCorrections()
    {
        var replacement = new ResultEditorEditSession(Snapshot);
        foreach (var old in Sources.Where(x => x.IsDirty))
        {
            var row = replacement.Sources.SingleOrDefault(x =>
                x.ResultId == old.ResultId && x.ClockId == old.ClockId)
                      ?? throw new InvalidOperationException(EditorText.Get("ResultEditorMeasurementRemoved"));
            if (old.IsResetStaged || old.DeletedLaps.Count > 0)
            {
                if (old.HasConflict || !row.HasLoadedLaps)
                    throw new InvalidOperationException(EditorText.Get("ResultEditorDestructiveEditChanged"));
                if (old.IsResetStaged)
                {
                    if (!row.CanReset)
                        throw new InvalidOperationException(EditorText.Get("ResultEditorDestructiveEditChanged"));
                    row.StageReset();
                    // A staged reset replaces every other edit on the row, so status and passing
                    // edits are not replayed.
                    continue;
                }

                foreach (var deletion in old.DeletedLaps)
                {
                    // The lap is null when the fresh row has no lap with the deleted lap's id;
                    // CanDeleteLap decides whether that is allowed.
                    var lap = row.Laps.SingleOrDefault(x => x.Baseline?.ClockLapId == deletion.ClockLapId);
                    if (!row.CanDeleteLap(lap))
                        throw new InvalidOperationException(EditorText.Get("ResultEditorDestructiveEditChanged"));
                    row.StageDeleteLap(lap);
                }
            }
            if (old.Status != old.Baseline.Status)
                row.Status = old.Status;
            // Dirty virtual laps exist only after missing laps are added, so the fresh row adds
            // them too; otherwise the lookup by number below would fail.
            if (old.Laps.Any(x => x.IsVirtual && x.Passing.IsDirty))
                row.AddMissingLaps(Snapshot.Configuration.DistanceId);
            foreach (var lap in old.Laps.Where(x => x.Passing.IsDirty || x == old.TargetLap && old.HasResultTimeEdit))
            {
                var target = row.Laps.SingleOrDefault(x => x.Number == lap.Number)
                             ?? throw new InvalidOperationException(EditorText.Get("ResultEditorMeasurementRemoved"));
                // Only the raw text is copied, so the fresh row parses it again against its own
                // baseline.
                target.Passing.RawText = lap.Passing.RawText;
            }
        }
        return replacement;
    }
}
