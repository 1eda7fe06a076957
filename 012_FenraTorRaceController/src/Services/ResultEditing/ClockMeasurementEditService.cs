/*
 * Validates and applies a batch of operator corrections to per-clock timing rows for one
 * competition: status edits, lap passing corrections, lap deletions and whole-row resets.
 * SaveAsync wraps SaveTransactionAsync, which holds a per-competition gate and a serializable
 * transaction while it checks every edit's baseline against freshly loaded data and rejects the
 * batch on any conflict or invalid edit before changing anything. A batch with only status edits
 * is written directly. Any other batch mutates the entities, re-projects the results, rejects the
 * batch if new issues appear, and then recomputes lap times and per-clock ranks. Only after a
 * commit does SaveAsync reload the editor overview.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FenraTor.DAL;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.Infrastructure.ResultEditing;
using FenraTor.RaceController.Services.Results;

namespace FenraTor.RaceController.Services.ResultEditing;

/// <summary>
/// Holds no per-save state; each save opens its own context and transaction, so instances can be
/// shared across calls.
/// </summary>
public sealed class ClockMeasurementEditService : IClockMeasurementEditService
{
    /// <summary>
    /// Each save takes a fresh context from this factory, and the overview reader gets the same
    /// factory.
    /// </summary>
    private readonly FenraTor.DAL.Abstract.IDbContextFactory _factory;
    /// <summary>
    /// Serializes saves per competition id; the shared default lets separate service instances
    /// still exclude each other.
    /// </summary>
    private readonly CompetitionResultOperationGate _gate;
    /// <summary>
    /// Reloads the overview after a commit, outside the save's context and transaction.
    /// </summary>
    private readonly ResultEditorDataService _reader;
    /// <summary>
    /// Decimal places passed to DbSafeDecimal and RankResults when lap times and ranks are
    /// recomputed.
    /// </summary>
    private readonly int _lapPrecision;

    /// <summary>
    /// Инициализирует сервис измерений; без переданного шлюза используется
    /// общий шлюз соревнований.
    /// </summary>
    public ClockMeasurementEditService(
        FenraTor.DAL.Abstract.IDbContextFactory factory,
        CompetitionResultOperationGate? gate = null,
        IFenraTorContext? appContext = null)
    {
        _factory = factory ?? throw new ArgumentNullException(nameof(factory));
        _gate = gate ?? CompetitionResultOperationGate.Shared;
        _reader = new ResultEditorDataService(factory, appContext);
        // Falls back to 2 decimal places when no application context is supplied.
        _lapPrecision = appContext?.LapTimePrecision ?? 2;
    }

    /// <summary>
    /// Атомарно проверяет пакет правок измерений, сохраняет изменения и
    /// перечитывает обзор результатов соревнования.
    /// </summary>
    public async Task<MeasurementSaveOutcome> SaveAsync(
        MeasurementEditBatch batch,
        CancellationToken cancellationToken)
    {
        // Checked before the gate is entered, so a null batch never waits on or holds the
        // competition lock.
        if (batch == null)
            throw new ArgumentNullException(nameof(batch));

        MeasurementSaveOutcome result;
        try
        {
            // Returns a Conflict or ValidationFailure outcome without committing, or a Success
            // outcome marked Committed.
            result = await SaveTransactionAsync(batch, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates as an exception instead of becoming a failure outcome;
            // TaskCanceledException is included because it derives from this type.
            throw;
        }
        catch (Exception ex)
        {
            // Any other exception, including a Single lookup that finds no row, is logged and
            // reported as MeasurementSaveFailed, and the outcome is not marked Committed.
            FenraTorEventSource.Log.Error(ex.ToString());
            return Failure(
                EditorOperationStatus.Failure,
                new ResultEditorIssue
                {
                    Code = "MeasurementSaveFailed",
                    Message = ex.Message
                });
        }

        // Conflicts and validation failures go back as they are, with no snapshot reload.
        if (!result.Committed)
            return result;

        try
        {
            // Uses CancellationToken.None, so a cancellation arriving after the commit cannot turn
            // a persisted save into a thrown cancellation.
            ResultEditorSnapshot snapshot = await _reader
                .LoadOverviewAsync(batch.EventId, batch.CompetitionId, CancellationToken.None);
            return new MeasurementSaveOutcome
            {
                Status = EditorOperationStatus.Success,
                Committed = true,
                Snapshot = snapshot
            };
        }
        catch (Exception exception)
        {
            // The edits are already committed at this point, so the outcome stays Committed with
            // CommittedRefreshFailure, which lets the caller tell that the data persisted even
            // though no snapshot came back.
            FenraTorEventSource.Log.Error(exception.ToString());
            return new MeasurementSaveOutcome
            {
                Status = EditorOperationStatus.CommittedRefreshFailure,
                Committed = true,
                Issues = new[]
                {
                    new ResultEditorIssue
                    {
                        Code = "MeasurementSavedRefreshFailed",
                        Message = exception.Message
                    }
                }
            };
        }
    }

    /// <summary>
    /// Every return before Commit leaves the transaction to be disposed uncommitted, so a rejected
    /// batch writes nothing.
    /// </summary>
    private async Task<MeasurementSaveOutcome> SaveTransactionAsync(
        MeasurementEditBatch batch,
        CancellationToken token)
    {
        // Checked before waiting on the gate, so a request that is already cancelled does not
        // queue behind other saves.
        token.ThrowIfCancellationRequested();
        using IDisposable gate = await _gate.EnterAsync(batch.CompetitionId, token);

        using IDbContext db = _factory.GetDbContext();
        using DbContextTransaction transaction = db.Database
            .BeginTransaction(IsolationLevel.Serializable);
        // Loading inside the serializable transaction means validation sees the same state that
        // the later writes change.
        var loaded = await new ResultEvidenceLoader()
            .LoadAsync(db, batch.CompetitionId, null, token);

        // A competition moved to another event, or any change in distance, lap count,
        // participants, clocks or rounds, rejects the whole batch as a conflict.
        if (loaded.Competition.EventId != batch.EventId
            || !SameConfiguration(batch.Configuration,
                loaded.Snapshot.Configuration))
        {
            return Failure(
                EditorOperationStatus.Conflict,
                new ResultEditorIssue { Code = "CompetitionConfigurationChanged" });
        }

        // Keys of status, passing and deletion edits; reset keys are collected separately so
        // overlaps with resets can be detected.
        var allKeys = batch.Statuses.Select(x => x.Key)
            .Concat(batch.Passings.Select(x => x.Key))
            .Concat(batch.Deletions.Select(x => x.Key)).ToList();
        var resetKeys = batch.Resets.Select(x => x.Key).ToHashSet();
        var clearKeys = allKeys.Concat(batch.Resets.Select(x => x.Key)).ToList();
        // Rejects three cases: a key repeated across all edit kinds; any edit on a row that is
        // also being reset (for example, reset (5,2,null) together with deletion (5,2,3)), matched
        // by rebuilding the lap-less row key; and a key whose result or clock is not in the loaded
        // competition.
        if (clearKeys.Distinct().Count() != clearKeys.Count
            || allKeys.Any(key => resetKeys.Contains(
                new MeasurementRowKey(key.ResultId, key.ClockId, null)))
            || clearKeys.Any(key => !loaded.Results.Any(x => x.ResultId == key.ResultId)
                || !loaded.Clocks.Any(x => x.ClockId == key.ClockId)))
        {
            return Failure(
                EditorOperationStatus.ValidationFailure,
                new ResultEditorIssue { Code = "InvalidMeasurementIdentity" });
        }

        foreach (var edit in batch.Statuses)
        {
            var current = loaded.Snapshot.ClockResults
                .SingleOrDefault(x => x.ResultId == edit.Key.ResultId
                    && x.ClockId == edit.Key.ClockId);
            // A status edit can change an existing clock row but cannot create one.
            if (current == null)
            {
                return Failure(
                    EditorOperationStatus.ValidationFailure,
                    new ResultEditorIssue
                    {
                        Code = "InvalidMeasurementIdentity",
                        Key = edit.Key
                    });
            }
            // The baseline must still match the row's id, modified stamp, time and status;
            // otherwise the current row is returned so the editor can show it.
            if (!SameSource(edit.Baseline, current))
                return Conflict(edit.Key, current, lap: null);
            // Status edits are row-level, so any lap number is invalid; a null status is accepted
            // and clears the status.
            if (edit.Key.LapNumber.HasValue
                || (edit.Status != null
                    && !Enum.IsDefined(typeof(ResultStatus), edit.Status.Value)))
            {
                return Failure(
                    EditorOperationStatus.ValidationFailure,
                    new ResultEditorIssue
                    {
                        Code = "InvalidResultStatus",
                        Key = edit.Key
                    });
            }
        }

        foreach (ClockPassingEdit edit in batch.Passings)
        {
            var current = loaded.Snapshot.ClockResults
                .SingleOrDefault(x => x.ResultId == edit.Key.ResultId
                    && x.ClockId == edit.Key.ClockId);
            // Passings also need an existing clock row; only the lap itself may be new.
            if (current == null)
            {
                return Failure(
                    EditorOperationStatus.ValidationFailure,
                    new ResultEditorIssue
                    {
                        Code = "InvalidMeasurementIdentity",
                        Key = edit.Key
                    });
            }
            // A null lap means this passing will create the lap.
            var lap = current?.Laps.SingleOrDefault(
                x => x.Number == edit.Key.LapNumber);
            // When the lap does not exist, SameLap accepts only a null baseline or one with id 0,
            // so an edit cannot claim a lap that has since been deleted.
            if (!SameSource(edit.ResultBaseline, current)
                || !SameLap(edit.LapBaseline, lap))
            {
                return Conflict(edit.Key, current!, lap);
            }
            // The finish-target check uses the status this batch assigns to the row, if any;
            // otherwise it uses the current status.
            var statusEdit = batch.Statuses.SingleOrDefault(
                x => x.Key.ResultId == edit.Key.ResultId
                    && x.Key.ClockId == edit.Key.ClockId);
            var status = statusEdit == null ? current?.Status : statusEdit.Status;
            var result = loaded.Snapshot.Results.Single(
                x => x.ResultId == edit.Key.ResultId);
            // Requires a positive lap number and a passage time from 0 to 999999999.999 with at
            // most three decimals (83.1234 truncates to 83.123, differs, and is rejected; 83.120
            // passes). A new lap must use a number that ExpectedLapNumbers lists, and a
            // result-time target must be a lap that FinishPassingResolver accepts.
            if (!edit.Key.LapNumber.HasValue
                || edit.Key.LapNumber.Value <= 0m
                || edit.PassageTime < 0m
                || edit.PassageTime > 999999999.999m
                || edit.PassageTime
                    != Decimal.Truncate(edit.PassageTime * 1000m) / 1000m
                || (lap == null && !ExpectedLapNumbers.Get(
                        loaded.Input.Context.DistanceId,
                        loaded.Input.Context.TotalLaps)
                    .Contains(edit.Key.LapNumber.Value))
                || (edit.IsResultTimeTarget
                    && !FinishPassingResolver.IsValidTarget(
                        result,
                        status,
                        loaded.Input.Context.TotalLaps,
                        edit.Key.LapNumber.Value,
                        lap)))
            {
                return Failure(
                    EditorOperationStatus.ValidationFailure,
                    new ResultEditorIssue
                    {
                        Code = "InvalidPassingCorrection",
                        Key = edit.Key
                    });
            }
        }

        foreach (ClockLapDeletion edit in batch.Deletions)
        {
            var current = loaded.Snapshot.ClockResults
                .SingleOrDefault(x => x.ResultId == edit.Key.ResultId
                    && x.ClockId == edit.Key.ClockId);
            var lap = current?.Laps.SingleOrDefault(
                x => x.Number == edit.Key.LapNumber);
            // A deletion needs a lap number and baselines for a saved row and lap; a null baseline
            // fails too, because the lifted comparison null > 0 is false.
            if (!edit.Key.LapNumber.HasValue
                || !(edit.ResultBaseline?.ClockResultId > 0)
                || !(edit.LapBaseline?.ClockLapId > 0))
            {
                return Failure(
                    EditorOperationStatus.ValidationFailure,
                    new ResultEditorIssue
                    {
                        Code = "InvalidMeasurementIdentity",
                        Key = edit.Key
                    });
            }
            // A row or lap that changed or vanished since the baseline was taken makes the
            // deletion a conflict.
            if (!SameSource(edit.ResultBaseline, current)
                || !SameLap(edit.LapBaseline, lap))
            {
                return Conflict(edit.Key, current!, lap);
            }
        }

        foreach (ClockResultReset edit in batch.Resets)
        {
            var current = loaded.Snapshot.ClockResults
                .SingleOrDefault(x => x.ResultId == edit.Key.ResultId
                    && x.ClockId == edit.Key.ClockId);
            // Resets are row-level, must reference a saved row, and need a baseline with its laps
            // loaded so the whole lap list can be compared.
            if (edit.Key.LapNumber.HasValue
                || !(edit.Baseline?.ClockResultId > 0)
                || !edit.Baseline.LapsLoaded)
            {
                return Failure(
                    EditorOperationStatus.ValidationFailure,
                    new ResultEditorIssue
                    {
                        Code = "InvalidMeasurementIdentity",
                        Key = edit.Key
                    });
            }
            // SameLaps compares every lap, so any lap added, removed or edited since the baseline
            // makes the reset a conflict.
            if (!SameSource(edit.Baseline, current)
                || !SameLaps(edit.Baseline, current))
            {
                return Conflict(edit.Key, current!, lap: null);
            }
        }

        // A status-only batch skips re-projection, issue filtering, lap-time recomputation and
        // re-ranking.
        if (batch.Passings.Count == 0 && batch.Deletions.Count == 0
            && batch.Resets.Count == 0)
        {
            foreach (var edit in batch.Statuses)
            {
                // These are entities from the same context, so the assignments below are persisted
                // by SaveChangesAsync.
                var target = loaded.ClockResults.Single(
                    x => x.ResultId == edit.Key.ResultId
                        && x.ClockId == edit.Key.ClockId);
                target.Status = edit.Status;
                // OperatorStatus is set only in elimination races and only for statuses other than
                // Finished; otherwise it is cleared.
                target.OperatorStatus = loaded.Competition.Distance
                        .DistanceId == "MS_ELIM"
                        && edit.Status != ResultStatus.Finished
                    ? edit.Status
                    : null;
            }
            // Cancellation is checked again between save and commit; a token cancelled during the
            // save leaves the written changes uncommitted.
            await db.SaveChangesAsync(token);
            token.ThrowIfCancellationRequested();
            transaction.Commit();
            return new MeasurementSaveOutcome
            {
                Status = EditorOperationStatus.Success,
                Committed = true
            };
        }

        // Projection of the unedited data; it is used later to ignore issues that existed before
        // this batch.
        var before = new ResultProjectionCalculator().Calculate(loaded.Input);
        // All later mutations go through these entity rows, and the candidate projection is built
        // from them.
        var sources = loaded.ClockResults.ToList();

        // Single is expected to match, because every key was checked against the loaded results
        // and clocks above.
        ClockResult LoadSource(MeasurementRowKey key)
            => sources.Single(x => x.ResultId == key.ResultId && x.ClockId == key.ClockId);

        // affected rows are re-ranked per clock and may surface older issues; timingAffected rows
        // also have their lap times recomputed, their Modified flag forced, and their passing
        // sequences validated.
        var affected = new HashSet<ClockResult>();
        var timingAffected = new HashSet<ClockResult>();
        foreach (var edit in batch.Statuses)
        {
            ClockResult source = LoadSource(edit.Key);
            // An edit that changes neither the status nor the derived operator status is skipped,
            // so it does not trigger re-ranking.
            if (source.Status == edit.Status && source.OperatorStatus
                    == (loaded.Competition.Distance.DistanceId == "MS_ELIM"
                        && edit.Status != ResultStatus.Finished
                        ? edit.Status
                        : null))
            {
                continue;
            }
            source.Status = edit.Status;
            source.OperatorStatus = loaded.Competition.Distance.DistanceId == "MS_ELIM"
                    && edit.Status != ResultStatus.Finished
                ? edit.Status
                : null;
            // A status change affects ranking only, so the row is not added to timingAffected.
            affected.Add(source);
        }
        var removedLaps = new List<ClockLap>();
        var forcedFinish = new HashSet<ClockResult>();
        // A row is forced to re-derive its time when the deleted lap is the terminal lap and the
        // row had a time or was Finished. The terminal lap is judged from the loaded snapshot,
        // before any lap is removed.
        foreach (ClockLapDeletion edit in batch.Deletions)
        {
            // The lap is found by the id in its baseline; a baseline without a matching lap makes
            // Single throw.
            ClockResult source = LoadSource(edit.Key);
            ClockLap lap = source.ClockLaps.Single(
                x => x.ClockLapId == edit.LapBaseline.ClockLapId);
            removedLaps.Add(lap);
            affected.Add(source);
            timingAffected.Add(source);
            var currentSource = loaded.Snapshot.ClockResults.Single(
                x => x.ClockResultId == source.ClockResultId);
            var canonical = loaded.Snapshot.Results.Single(
                x => x.ResultId == source.ResultId);
            int? terminalId = FindTerminalLap(currentSource.Laps, canonical,
                currentSource.Status,
                loaded.Input.Context.TotalLaps)?.ClockLapId;
            // Example: with full distance and TotalLaps 16, deleting lap 16 from a row that has a
            // time marks the row to re-derive its time.
            if (terminalId == lap.ClockLapId && (currentSource.Time != null
                || currentSource.Status == ResultStatus.Finished))
            {
                forcedFinish.Add(source);
            }
        }
        // A reset removes every lap and clears time, status, operator status, rank and time
        // behind; reset rows are re-ranked but get no lap-time recomputation.
        var resetSources = batch.Resets.Select(x => LoadSource(x.Key)).ToArray();
        foreach (ClockResult source in resetSources)
        {
            removedLaps.AddRange(source.ClockLaps);
            source.Time = null;
            source.Status = null;
            source.OperatorStatus = null;
            source.Rank = null;
            source.TimeBehind = null;
            affected.Add(source);
        }
        // Laps are detached before passings are applied, so the later lookups by lap number and
        // the terminal-lap search no longer see them.
        await RemoveClockLapsAsync(db, removedLaps, token);
        // In elimination races, a selection that points at a reset row is cleared through both the
        // foreign key and the navigation.
        if (resetSources.Length > 0
            && loaded.Competition.Distance.DistanceId == "MS_ELIM")
        {
            int[] resetSourceIds = resetSources.Select(x => x.ClockResultId).ToArray();
            var selections = await db.Set<EliminationResultSourceSelection>()
                .Where(x => x.SelectedClockResultId.HasValue
                    && resetSourceIds.Contains(x.SelectedClockResultId.Value))
                .ToListAsync(token);
            foreach (EliminationResultSourceSelection selection in selections)
            {
                selection.SelectedClockResultId = null;
                selection.SelectedClockResult = null;
            }
        }
        // Marks the Modified property as changed, so the UPDATE for these rows includes it even
        // when only their laps changed.
        foreach (ClockResult source in resetSources.Concat(timingAffected))
            db.Entry(source).Property("Modified").IsModified = true;
        foreach (var edit in batch.Passings)
        {
            var source = LoadSource(edit.Key);
            // The lap number is non-null here, because the passing validation rejected keys
            // without one.
            var lap = source.ClockLaps.SingleOrDefault(x => x.Number == edit.Key.LapNumber!.Value);
            if (lap == null)
            {
                lap = new ClockLap
                {
                    ClockResult = source,
                    Number = edit.Key.LapNumber!.Value,
                    IsLap = true
                };
                // In elimination races, the new lap's loop is inferred from the lap number, and
                // its segment is the newest one for this competition and clock whose restart lap
                // is at or before that number.
                if (loaded.Competition.Distance.DistanceId == "MS_ELIM")
                {
                    lap.Loop = new EliminationMassStartFormatPolicy(
                            (int)loaded.Input.Context.TotalLaps)
                        .InferLoop((int)edit.Key.LapNumber.Value);
                    lap.ClockRaceSegment = db.Set<ClockRaceSegment>()
                        .Where(x => x.RaceState.CompetitionId
                                == batch.CompetitionId
                            && x.RaceState.ClockId == source.ClockId
                            && (decimal)x.RestartLap
                                <= edit.Key.LapNumber.Value)
                        .OrderByDescending(x => x.ClockRaceSegmentId)
                        .FirstOrDefault();
                }
                // Adding the lap to both the owner's collection and the set makes
                // MapSource(source) include it in the terminal-lap search and the projection.
                source.ClockLaps.Add(lap);
                db.Set<ClockLap>().Add(lap);
            }
            // When the passing is the result-time target, the row time must follow the passing
            // whenever it differs.
            bool forceTime = edit.IsResultTimeTarget
                && source.Time != edit.PassageTime;
            // The pulse is written only for a new lap, a changed passage time, or a forced row
            // time, so an identical resubmission does not mark the row as edited.
            if (edit.LapBaseline == null || lap.PassageTime != edit.PassageTime || forceTime)
            {
                await new ManualCorrectionPulseStore().SetPassingAsync(
                    db,
                    lap,
                    source,
                    loaded.Competition,
                    edit.PassageTime,
                    token);
                affected.Add(source);
                timingAffected.Add(source);
            }
            if (forceTime)
            {
                source.Time = edit.PassageTime;
                affected.Add(source);
                timingAffected.Add(source);
            }
        }
        // This runs after the passings, so a passing added in the same batch can become the new
        // terminal lap. With no terminal lap left, a Finished row falls back to no status unless
        // this batch sets Finished explicitly; that case is then rejected as
        // FinishedResultRequiresTime.
        foreach (ClockResult source in forcedFinish)
        {
            EditorCanonicalResult canonical = loaded.Snapshot.Results.Single(
                x => x.ResultId == source.ResultId);
            // The terminal lap is searched again over the edited laps and the edited status, not
            // the snapshot used when the row was marked.
            EditorClockLap? terminal = FindTerminalLap(
                ResultEvidenceLoader.MapSource(source).Laps,
                canonical,
                source.Status,
                loaded.Input.Context.TotalLaps);
            // With no terminal lap left, the row time becomes null.
            source.Time = terminal?.PassageTime;
            var saved = batch.Statuses.Any(x => x.Key.ResultId == source.ResultId
                && x.Key.ClockId == source.ClockId
                && x.Status == ResultStatus.Finished);
            if (terminal == null && source.Status == ResultStatus.Finished && !saved)
                source.Status = null;
        }

        // Keeps the original context and canonical results, but rebuilds the clock rows from the
        // edited entities.
        var candidate = new ResultProjectionInput
        {
            Context = loaded.Input.Context,
            Results = loaded.Input.Results,
            ClockResults = sources.Select(ResultEvidenceLoader.MapSource).ToArray()
        };
        // A timing-affected row left Finished without a time is rejected before the full projection
        // runs.
        var unfinished = timingAffected.FirstOrDefault(
            x => x.Status == ResultStatus.Finished && x.Time == null);
        if (unfinished != null)
        {
            return Failure(
                EditorOperationStatus.ValidationFailure,
                new ResultEditorIssue
                {
                    Code = "FinishedResultRequiresTime",
                    Key = new MeasurementRowKey(unfinished.ResultId,
                        unfinished.ClockId, null)
                });
        }
        // Sequence issues count only for rows whose timing this batch changed; older sequence
        // problems on other rows do not block the save.
        var sequenceValidator = new PassingSequenceValidator();
        var editedResults = timingAffected
            .Select(x => (x.ResultId, x.ClockId)).ToHashSet();
        IReadOnlyList<ResultEditorIssue> sourceIssues = sequenceValidator
            .ValidateSourceSequences(candidate)
            .Where(issue => issue.Key.HasValue
                && editedResults.Contains((issue.Key.Value.ResultId,
                    issue.Key.Value.ClockId)))
            .ToList();
        // FinishedResultRequiresTime counts only for timing-affected rows. Any other issue is kept
        // if no identical issue (same code, key, lap id and previous lap id) existed before, or if
        // it belongs to a result with an affected row on any clock. An old issue on an untouched
        // result is ignored.
        IReadOnlyList<ResultEditorIssue> resultIssues = new ResultProjectionCalculator()
            .Calculate(candidate).Issues
            .Where(issue => issue.Code != "FinishedResultRequiresTime"
                || (issue.Key != null && timingAffected.Any(
                    x => x.ResultId == issue.Key.Value.ResultId
                        && x.ClockId == issue.Key.Value.ClockId)))
            .Where(issue => !before.Issues.Any(old => old.Code == issue.Code
                    && old.Key == issue.Key
                    && old.ClockLapId == issue.ClockLapId
                    && old.PreviousClockLapId == issue.PreviousClockLapId)
                || (issue.Key != null && affected.Any(
                    x => x.ResultId == issue.Key.Value.ResultId)))
            .ToList();
        // Returns before any save, so the edited entities are discarded with the context and the
        // transaction.
        if ((sourceIssues.Count + resultIssues.Count) > 0)
        {
            return new MeasurementSaveOutcome
            {
                Status = EditorOperationStatus.ValidationFailure,
                Issues = sourceIssues.Concat(resultIssues).ToArray()
            };
        }

        // Lap times are recomputed from passage times for every timing-affected row, in lap-number
        // order.
        foreach (var source in timingAffected)
        {
            var sorted = source.ClockLaps.OrderBy(x => x.Number).ToList();
            foreach (var lap in sorted)
            {
                // The previous entry is the highest-numbered earlier one; for a real lap only
                // earlier real laps count, while a non-lap entry may follow any earlier entry.
                var previous = sorted.LastOrDefault(
                    x => x.Number < lap.Number && (!lap.IsLap || x.IsLap));
                ClockRaceSegment? segment = lap.ClockRaceSegment;
                // At a segment's restart lap, time is measured from the segment offset; otherwise
                // it is measured from the previous passage, or from 0 for the first entry.
                decimal offset = segment != null && lap.Number == segment.RestartLap
                    ? segment.Offset
                    : previous?.PassageTime ?? 0m;
                // Non-restart laps round the difference to 2 decimals away from zero, so a
                // difference of 31.455 becomes 31.46.
                lap.Time = segment != null && lap.Number == segment.RestartLap
                    ? (lap.PassageTime - offset).DbSafeDecimal(_lapPrecision)
                    : Decimal.Round(
                        lap.PassageTime.DbSafeDecimal(_lapPrecision)
                            - offset.DbSafeDecimal(_lapPrecision),
                        2,
                        MidpointRounding.AwayFromZero);
            }
        }
        // Every row on a clock that has an affected row is re-ranked, because one row's change can
        // shift the ranks of the others.
        foreach (int clockId in affected.Select(x => x.ClockId).Distinct())
        {
            var active = sources.Where(x => x.ClockId == clockId).ToList();
            foreach (var source in active)
            {
                source.Rank = null;
                source.TimeBehind = null;
            }
            // Ranks and time behind are cleared first, so rows that RankResults leaves unranked do
            // not keep stale values.
            BaseResultEntity.RankResults(active, _lapPrecision);
        }
        await db.SaveChangesAsync(token);
        token.ThrowIfCancellationRequested();
        transaction.Commit();
        return new MeasurementSaveOutcome
        {
            Status = EditorOperationStatus.Success,
            Committed = true
        };
    }

    /// <summary>
    /// Only real laps with a non-negative passage time count. For a full-distance result the
    /// terminal lap is the one numbered exactly totalLaps (for example, with 16 laps and only laps
    /// 1 to 15 it is null); otherwise it is the highest-numbered timed lap.
    /// </summary>
    private static EditorClockLap? FindTerminalLap(
        IEnumerable<EditorClockLap> laps,
        EditorCanonicalResult canonical,
        ResultStatus? status,
        decimal totalLaps)
    {
        var timed = laps.Where(x => x.IsLap && x.PassageTime >= 0m);
        return FinishPassingResolver.IsFullDistance(canonical, status)
            ? timed.SingleOrDefault(x => x.Number == totalLaps)
            : timed.OrderByDescending(x => x.Number).FirstOrDefault();
    }

    /// <summary>
    /// Lap rows that link to a deleted clock lap are unlinked first, so they remain, without the
    /// link, after the clock laps are removed.
    /// </summary>
    private static async Task RemoveClockLapsAsync(
        IDbContext db,
        IReadOnlyCollection<ClockLap> deletedLaps,
        CancellationToken token)
    {
        if (deletedLaps.Count == 0)
            return;
        int[] ids = deletedLaps.Select(x => x.ClockLapId).ToArray();
        foreach (Lap lap in await db.Set<Lap>()
            .Where(x => x.ClockLapId.HasValue
                && ids.Contains(x.ClockLapId.Value)).ToListAsync(token))
        {
            lap.ClockLapId = null;
            lap.ClockLap = null;
        }
        // Owners are captured before RemoveRange, so removing each lap from its owner's collection
        // does not depend on the navigation after the laps are marked deleted.
        var ownersByLap = deletedLaps.ToDictionary(lap => lap, lap => lap.ClockResult);
        db.Set<ClockLap>().RemoveRange(deletedLaps);
        foreach (var owner in ownersByLap)
            owner.Value.ClockLaps.Remove(owner.Key);
    }

    /// <summary>
    /// Laps are paired by ascending id after an equal count, so any extra, missing or changed lap
    /// fails the match.
    /// </summary>
    private static bool SameLaps(EditorClockResult baseline, EditorClockResult current)
        => baseline.Laps.Count == current.Laps.Count && baseline.Laps
            .OrderBy(x => x.ClockLapId).Zip(
                current.Laps.OrderBy(x => x.ClockLapId), SameLap).All(x => x);

    /// <summary>
    /// A missing current row matches only a null or unsaved baseline; an existing row must match
    /// id, keys, modified stamp, time and status.
    /// </summary>
    private static bool SameSource(EditorClockResult? baseline, EditorClockResult? current)
        => current == null ? baseline == null || baseline.ClockResultId == 0
            : baseline != null
                && baseline.ClockResultId == current.ClockResultId
                && baseline.ResultId == current.ResultId
                && baseline.ClockId == current.ClockId
                && baseline.Modified == current.Modified
                && baseline.Time == current.Time
                && baseline.Status == current.Status;

    /// <summary>
    /// Compares the lap's pulse, segment and loop fields as well, so a re-pulsed or re-segmented
    /// lap counts as changed even when its passage time is the same.
    /// </summary>
    private static bool SameLap(EditorClockLap? baseline, EditorClockLap? current)
        => current == null ? baseline == null || baseline.ClockLapId == 0
            : baseline != null
                && baseline.ClockLapId == current.ClockLapId
                && baseline.ClockResultId == current.ClockResultId
                && baseline.Modified == current.Modified
                && baseline.PulseId == current.PulseId
                && baseline.PassageTime == current.PassageTime
                && baseline.Number == current.Number
                && baseline.IsLap == current.IsLap
                && baseline.Loop == current.Loop
                && baseline.PulseModified == current.PulseModified
                && baseline.RestartLap == current.RestartLap
                && baseline.SegmentOffset == current.SegmentOffset
                && baseline.PulseRawTime == current.PulseRawTime;

    /// <summary>
    /// A null baseline never matches, and the lists are compared in order, so a reordering of
    /// participants, clocks or rounds counts as a change.
    /// </summary>
    private static bool SameConfiguration(
        EditorConfigurationBaseline baseline,
        EditorConfigurationBaseline current)
        => baseline != null
            && baseline.DistanceId == current.DistanceId
            && baseline.TotalLaps == current.TotalLaps
            && baseline.CompetitionModified == current.CompetitionModified
            && baseline.EliminationModified == current.EliminationModified
            && baseline.StartingSkaterCount == current.StartingSkaterCount
            && baseline.FinalistCount == current.FinalistCount
            && baseline.ResultIds.SequenceEqual(current.ResultIds)
            && baseline.Participants.Select(x => (x.ResultId, x.CompetitorId, x.RaceNumber))
                .SequenceEqual(current.Participants.Select(x =>
                    (x.ResultId, x.CompetitorId, x.RaceNumber)))
            && baseline.Clocks.Select(x => (x.ClockId, x.Priority))
                .SequenceEqual(current.Clocks.Select(x => (x.ClockId, x.Priority)))
            && baseline.Rounds.Select(x => (x.Sequence, x.EliminationLap, x.PlannedEliminationCount))
                .SequenceEqual(current.Rounds.Select(x => (x.Sequence, x.EliminationLap, x.PlannedEliminationCount)));

    /// <summary>
    /// Carries the current row and lap, so the caller can show what the edit collided with.
    /// </summary>
    private static MeasurementSaveOutcome Conflict(
        MeasurementRowKey key,
        EditorClockResult current,
        EditorClockLap? lap)
        => Failure(
            EditorOperationStatus.Conflict,
            new ResultEditorIssue
            {
                Code = "MeasurementChanged",
                Key = key,
                CurrentResult = current,
                CurrentLap = lap
            });

    /// <summary>
    /// Builds a single-issue outcome and leaves Committed unset, so SaveAsync returns it without
    /// reloading.
    /// </summary>
    private static MeasurementSaveOutcome Failure(
        EditorOperationStatus status,
        ResultEditorIssue issue)
        => new()
        {
            Status = status,
            Issues = new[] { issue }
        };
}
