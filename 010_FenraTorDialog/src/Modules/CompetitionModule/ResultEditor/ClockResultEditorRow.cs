/*
 * Edits one clock's result for one competitor: a status, the lap passings, and a target lap whose
 * passing text stands for the result time. After an edit, lap rows call PassingChanged, which
 * picks the target lap again, refreshes lap durations, and raises IsDirty, HasErrors and Changed
 * for the owning editor. Lap deletions and a full reset are only staged in the row, while Baseline
 * keeps the loaded values. LoadLaps and RefreshScalar replace Baseline with fresh data while the
 * row is clean; otherwise they pass the data to CompareRefresh, which sets HasConflict when the
 * stored record differs from Baseline.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Prism.Mvvm;
using FenraTor.DAL.Abstract;
using FenraTor.Infrastructure.ResultEditing;

namespace FenraTor.Dialog.Modules.CompetitionModule.ResultEditor;

public sealed class ClockResultEditorRow : BindableBase, IDataErrorInfo {
    /// <summary>
    /// Baseline laps staged for deletion; their rows leave Laps, and AddMissingLaps skips their
    /// numbers so a deleted lap does not return as a blank row.
    /// </summary>
    private readonly List<EditorClockLap> _deletedLaps = [];
    private ResultStatus? _status;
    private ClockLapEditorRow _target;
    private bool _isUsed;
    private bool _hasConflict;
    private bool _hasLapConflict;
    /// <summary>
    /// Set once the current target lap is deleted; from then on PassingTimeText shows empty text
    /// instead of falling back to the stored time.
    /// </summary>
    private bool _deletedTerminal;

    public ClockResultEditorRow(EditorCanonicalResult canonical, EditorClock clock, decimal totalLaps, EditorClockResult source, int lapTimePrecision = 2) {
        Canonical = canonical;
        Clock = clock;
        TotalLaps = totalLaps;
        LapTimePrecision = lapTimePrecision;
        // With no stored source, a blank baseline keyed by result and clock is used; its
        // ClockResultId stays 0, which CanReset, CanDeleteLap and CompareRefresh treat as not
        // stored.
        Baseline = source ?? new EditorClockResult { ResultId = canonical.ResultId, ClockId = clock.ClockId };
        _status = Baseline.Status;
        Laps = [.. Baseline.Laps.Select(x => new ClockLapEditorRow(this, x.Number, x))];
        // A full-distance result needs a lap numbered TotalLaps to hold the finish time, so a
        // blank one is appended; for example, with TotalLaps 10 and stored laps 1–9, an empty lap
        // 10 is added.
        if (Baseline.LapsLoaded && IsFullDistance) {
            _target = Laps.SingleOrDefault(x => x.Number == totalLaps);
            if (_target == null) {
                _target = new ClockLapEditorRow(this, totalLaps, null);
                Laps.Add(_target);
            }
        }
        UpdateTargetLap();
    }

    public EditorCanonicalResult Canonical { get; }
    public EditorClock Clock { get; }
    public decimal TotalLaps { get; }
    public int LapTimePrecision { get; }
    public EditorClockResult Baseline { get; private set; }
    public EditorClockResult RefreshedSource { get; private set; }
    public bool HasRefresh { get; private set; }
    public int ResultId => Canonical.ResultId;
    public int ClockId => Clock.ClockId;
    public string Name => Canonical.Name;
    public int Number => Canonical.Number;
    public string ClockName => Clock.Name;
    public string SourceLabel => Clock.SourceLabel;
    public int Priority => Clock.Priority;
    public int RaceNumber => Canonical.RaceNumber;
    public bool HasLoadedLaps => Baseline.LapsLoaded;
    public decimal? OriginalTime => Baseline.Time;
    public decimal? StoredTime => HasRefresh ? RefreshedSource?.Time : Baseline.Time;
    public int? Rank => Baseline.Rank;
    public ObservableCollection<ClockLapEditorRow> Laps { get; }
    /// <summary>
    /// True only when the competitor is not lapped, did not fail to start, and this clock's edited
    /// status is none or Finished.
    /// </summary>
    public bool IsFullDistance => !Canonical.IsLapped && Canonical.Status != ResultStatus.DidNotStart && _status is null or ResultStatus.Finished;

    public ResultStatus? Status {
        get => _status;
        set {
            // Status edits are ignored while a reset is staged; a change can flip IsFullDistance,
            // so the target lap is chosen again.
            if (!CanEditStatus || !SetProperty(ref _status, value)) {
                return;
            }
            UpdateTargetLap();
            RaisePropertyChanged(nameof(IsDirty));
            RaisePropertyChanged(nameof(IsFullDistance));
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    public ClockLapEditorRow TargetLap {
        get => _target;
        private set {
            // The target must be one of this row's own lap rows.
            if (value != null && !Laps.Contains(value)) {
                throw new ArgumentException("Target lap belongs to another source.");
            }
            if (!SetProperty(ref _target, value)) {
                return;
            }
            RaisePropertyChanged(nameof(CanEditTime));
            RaisePropertyChanged(nameof(PassingTimeText));
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    public bool CanEditTime => _target != null;

    /// <summary>
    /// For full distance, picks lap TotalLaps unless its baseline marks it as not a lap (new rows
    /// qualify); otherwise it picks the highest-numbered lap whose text parses. For example, a DNF
    /// row with laps 1–4 where lap 4 holds invalid text targets lap 3.
    /// </summary>
    private void UpdateTargetLap() {
        TargetLap = IsFullDistance
            ? Laps.FirstOrDefault(x => x.Number == TotalLaps && x.Baseline?.IsLap != false)
            : Laps.Where(x => x.Baseline?.IsLap != false && x.Passing.ParsedValue.HasValue).OrderByDescending(x => x.Number).FirstOrDefault();
    }

    /// <summary>
    /// Without a target, shows the stored time, or empty text after a staged reset or a deleted
    /// target; setting text with no target does nothing.
    /// </summary>
    public string PassingTimeText {
        get => _target?.Passing.RawText ?? (IsResetStaged || _deletedTerminal || !Baseline.Time.HasValue
            ? string.Empty
            : PassingTimeInput.Format(Baseline.Time.Value));
        set {
            if (_target != null) {
                _target.Passing.RawText = value;
            }
        }
    }

    /// <summary>
    /// An unparsable edit has a null value, which counts as a change whenever a stored time exists.
    /// </summary>
    public bool HasResultTimeEdit => _target?.Passing.WasEdited == true && _target.Passing.ParsedValue != Baseline.Time;
    public bool IsResetStaged { get; private set; }
    public bool CanEditStatus => !IsResetStaged;
    /// <summary>
    /// Requires loaded laps, a stored record, no pending conflict, and at least one stored value to
    /// clear.
    /// </summary>
    public bool CanReset => HasLoadedLaps && Baseline.ClockResultId > 0 && !IsResetStaged && !HasConflict &&
        (Baseline.Laps.Count > 0 || Baseline.Time.HasValue || Baseline.Status.HasValue || Baseline.Rank.HasValue || Baseline.TimeBehind.HasValue);
    internal IReadOnlyList<EditorClockLap> DeletedLaps => _deletedLaps;
    public bool IsDirty => IsResetStaged || DeletedLaps.Count > 0 || _status != Baseline.Status || Laps.Any(x => x.Passing.IsDirty) || HasResultTimeEdit;

    /// <summary>
    /// Invalid intervals block the row only once some passing is dirty, so untouched stored data
    /// never shows an error.
    /// </summary>
    public bool HasErrors => Laps.Any(x => x.Passing.HasErrors) ||
        Laps.Any(x => x.Passing.IsDirty) && Laps.Any(x => x.HasInvalidInterval) ||
        HasResultTimeEdit && !_target.Passing.ParsedValue.HasValue;

    public bool HasConflict {
        get => _hasConflict;
        private set {
            if (SetProperty(ref _hasConflict, value)) {
                RaisePropertyChanged(nameof(CanReset));
            }
        }
    }

    public bool IsUsed {
        get => _isUsed;
        set {
            if (SetProperty(ref _isUsed, value)) {
                RaisePropertyChanged(nameof(SourceIndicator));
            }
        }
    }

    public string SourceIndicator => IsUsed ? EditorText.Get("ResultEditorUsedSource") : string.Empty;
    public event EventHandler Changed;

    public bool CanDeleteLap(ClockLapEditorRow lap) => HasLoadedLaps && Baseline.ClockResultId > 0 && !IsResetStaged && !HasConflict &&
        lap != null && lap.Baseline?.ClockLapId > 0 && Laps.Contains(lap);

    public void StageDeleteLap(ClockLapEditorRow lap) {
        if (!CanDeleteLap(lap)) return;
        // Checked before removal, because PassingChanged picks a new target afterwards.
        _deletedTerminal |= ReferenceEquals(TargetLap, lap);
        _deletedLaps.Add(lap.Baseline);
        Laps.Remove(lap);
        PassingChanged(lap);
    }

    public void StageReset() {
        if (!CanReset) return;
        // The status field is written directly because the setter refuses edits once IsResetStaged
        // is true; with Laps empty, the target becomes null.
        IsResetStaged = true; _status = null; _deletedLaps.Clear(); Laps.Clear(); UpdateTargetLap();
        RaisePropertyChanged(nameof(IsResetStaged)); RaisePropertyChanged(nameof(CanEditStatus)); RaisePropertyChanged(nameof(CanReset)); RaisePropertyChanged(nameof(Status));
        RaisePropertyChanged(nameof(IsFullDistance)); RaisePropertyChanged(nameof(IsDirty)); RaisePropertyChanged(nameof(HasErrors)); RaisePropertyChanged(nameof(PassingTimeText));
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Finds the baseline entry just before this lap (any entry when this one is not a lap, else
    /// only lap entries) and reports whether it was staged for deletion; a lap whose number equals
    /// its restart lap has no predecessor.
    /// </summary>
    internal bool HasDeletedPredecessor(ClockLapEditorRow lap) {
        if (_deletedLaps.Count == 0 || lap.Number == lap.Baseline?.RestartLap) return false;
        var source = Baseline.Laps.Where(x => x.Number < lap.Number && (lap.Baseline?.IsLap == false || x.IsLap)).OrderByDescending(x => x.Number).FirstOrDefault();
        return source != null && _deletedLaps.Contains(source);
    }

    public void AddMissingLaps(string distanceId) {
        if (IsResetStaged) return;
        // The insert index is the count of smaller numbers, which keeps Laps sorted; for laps 1, 2
        // and 4 with 3 missing, lap 3 goes to index 2.
        foreach (var number in ExpectedLapNumbers.Get(distanceId, TotalLaps).Where(n => !Laps.Any(x => x.Number == n) && !_deletedLaps.Any(x => x.Number == n))) Laps.Insert(Laps.Count(x => x.Number < number), new ClockLapEditorRow(this, number, null));
        foreach (var lap in Laps) lap.RefreshDuration();
        UpdateTargetLap(); Changed?.Invoke(this, EventArgs.Empty);
    }

    internal void LoadLaps(EditorClockResult current) {
        // Pending edits on loaded laps keep the old baseline, and the fresh data is only compared.
        // If only the status was edited, the baseline scalars and edited status stay and are
        // compared, while laps still come from current.
        if (HasLoadedLaps && IsDirty) { CompareRefresh(current); return; }
        bool replaceAll = _status != Baseline.Status; if (replaceAll) CompareRefresh(current);
        var source = replaceAll ? Baseline : current;
        Baseline = new EditorClockResult { ClockResultId = source.ClockResultId, ResultId = source.ResultId, ClockId = source.ClockId, Created = source.Created, Modified = source.Modified, Time = source.Time, Status = source.Status, Rank = source.Rank, TimeBehind = source.TimeBehind, Laps = current.Laps, LapsLoaded = true };
        if (!replaceAll) _status = current.Status;
        Laps.Clear(); _target = null;
        foreach (var x in current.Laps) Laps.Add(new ClockLapEditorRow(this, x.Number, x));
        // Same blank finish lap as in the constructor, since Laps was just rebuilt.
        if (IsFullDistance && !Laps.Any(x => x.Number == TotalLaps)) Laps.Add(new ClockLapEditorRow(this, TotalLaps, null));
        UpdateTargetLap();
        RaisePropertyChanged(nameof(Status)); RaisePropertyChanged(nameof(Rank)); RaisePropertyChanged(nameof(StoredTime)); RaisePropertyChanged(nameof(PassingTimeText));
        RaisePropertyChanged(nameof(CanEditTime)); RaisePropertyChanged(nameof(HasLoadedLaps)); RaisePropertyChanged(nameof(CanReset)); Changed?.Invoke(this, EventArgs.Empty);
    }

    internal void RefreshScalar(EditorClockResult current) {
        if (IsDirty) { CompareRefresh(current); return; }
        // Only scalar fields are refreshed; the lap list and its loaded flag are kept.
        Baseline = new EditorClockResult { ClockResultId = current.ClockResultId, ResultId = current.ResultId, ClockId = current.ClockId, Created = current.Created, Modified = current.Modified, Time = current.Time, Status = current.Status, Rank = current.Rank, TimeBehind = current.TimeBehind, Laps = Baseline.Laps, LapsLoaded = HasLoadedLaps };
        _status = current.Status; UpdateTargetLap(); RaisePropertyChanged(nameof(Status)); RaisePropertyChanged(nameof(Rank)); RaisePropertyChanged(nameof(StoredTime)); RaisePropertyChanged(nameof(CanReset));
    }

    public string Error => HasErrors ? EditorText.Get("ResultEditorResolveErrors") : null;

    /// <summary>
    /// Only the result time column reports an error, and only for an edited time that does not
    /// parse.
    /// </summary>
    public string this[string columnName] => columnName == nameof(PassingTimeText) && _target?.Passing.ParsedValue is null && HasResultTimeEdit ? EditorText.Get("InvalidPassingTime") : null;

    internal void PassingChanged(ClockLapEditorRow lap) {
        UpdateTargetLap();
        foreach (var row in Laps) row.RefreshDuration();
        // The displayed time depends on the target lap, or on the empty fallback after the target
        // is deleted.
        if (ReferenceEquals(_target, lap) || _deletedTerminal) RaisePropertyChanged(nameof(PassingTimeText));
        RaisePropertyChanged(nameof(IsDirty)); RaisePropertyChanged(nameof(HasErrors)); Changed?.Invoke(this, EventArgs.Empty);
    }

    internal void CompareRefresh(EditorClockResult current) {
        RefreshedSource = current; HasRefresh = true;
        // A missing record is a conflict only if the baseline was stored; the lap comparison runs
        // only when both sides have loaded laps, otherwise the previous lap-conflict value is
        // kept.
        if (current is null) _hasLapConflict = false;
        else if (current.LapsLoaded && HasLoadedLaps)
            _hasLapConflict = !current.Laps.OrderBy(x=>x.ClockLapId).Select(LapVersion).SequenceEqual(Baseline.Laps.OrderBy(x=>x.ClockLapId).Select(LapVersion));
        HasConflict = current is null ? Baseline.ClockResultId != 0 : current.ClockResultId != Baseline.ClockResultId || current.Modified != Baseline.Modified ||
            current.Time != Baseline.Time || current.Status != Baseline.Status || _hasLapConflict;
        RaisePropertyChanged(nameof(StoredTime)); foreach(var lap in Laps) lap.RefreshDuration();
    }

    /// <summary>
    /// Any difference in ids, modification stamps, times, number, lap flag, loop, restart or
    /// segment offset makes the lap versions unequal.
    /// </summary>
    private static (int ClockLapId, DateTime Modified, int PulseId, DateTime PulseModified, decimal Passage, decimal Number, bool Lap,
        (string Loop, decimal RawTime, int? Restart, decimal? Segment)) LapVersion(EditorClockLap lap) =>
        (lap.ClockLapId, lap.Modified, lap.PulseId, lap.PulseModified, lap.PassageTime, lap.Number, lap.IsLap, (lap.Loop, lap.PulseRawTime, lap.RestartLap, lap.SegmentOffset));
}
