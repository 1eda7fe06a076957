/*
 * Holds one lap row of a clock result in the result editor, pairing the stored lap (null for a
 * virtual row) with a user edit of its passage time. Each edit is forwarded to the owning
 * ClockResultEditorRow. That owner supplies the sibling laps, conflict and refresh state and the
 * lap time precision. Lap time and the interval check are derived from the nearest qualifying
 * earlier row. RefreshDuration raises change notifications for those derived values so bindings
 * read them again.
 */
using System;
using System.Linq;
using FenraTor.DAL;
using FenraTor.Infrastructure.ResultEditing;
using Prism.Events;
using Prism.Mvvm;

namespace FenraTor.Dialog.Modules.CompetitionModule.ResultEditor
{
    public sealed class ClockLapEditorRow : BindableBase
    {
        private readonly ClockResultEditorRow _owner;
        private bool _isUsed;

        public ClockLapEditorRow(ClockResultEditorRow owner, decimal number, EditorClockLap baseline)
        {
            _owner = owner;
            Number = number;
            Baseline = baseline;
            Passing = new PassingEdit(baseline);
            // Every change to the passing edit is reported to the owner together with this row.
            Passing.Changed += (_, _) => owner.PassingChanged(this);
        }

        public EditorClockLap Baseline { get; }
        public decimal Number { get; }
        public PassingEdit Passing { get; }
        public bool IsVirtual => Baseline is null;
        public bool IsManual => Baseline?.IsManual == true;
        public bool HasConflict => _owner.HasConflict;
        /// <summary>
        /// Without a refresh this is the baseline's passage time. After a refresh the lap is looked
        /// up by number in the owner's refreshed result, giving null when that result is null or
        /// has no lap with this number.
        /// </summary>
        public decimal? StoredPassageTime
        {
            get
            {
                if (!_owner.HasRefresh)
                    return Baseline?.PassageTime;

                EditorClockResult result = _owner.RefreshedSource;

                return result?.Laps.SingleOrDefault(x => x.Number == Number)?.PassageTime;
            }
        }
        public string Loop => Baseline?.Loop;
        public bool IsUsed
        {
            get => _isUsed;
            set => SetProperty(ref _isUsed, value);
        }
        public string SourceIndicator => IsUsed
            ? EditorText.Get("ResultEditorUsedSource")
            : string.Empty;
        /// <summary>
        /// Finds the nearest lower-numbered row that counts, and a virtual row counts only once its
        /// passing is edited. Unless this row's baseline is a non-lap, rows whose baseline is a
        /// non-lap are skipped. Example: with rows 1, 2 and 3, where row 2 is virtual and unedited,
        /// row 1 is the previous row of row 3.
        /// </summary>
        private ClockLapEditorRow Previous => _owner.Laps
            .Where(x => x.Number < Number && (!x.IsVirtual || x.Passing.IsDirty) && (Baseline?.IsLap == false || x.Baseline?.IsLap != false))
            .OrderByDescending(x => x.Number)
            .FirstOrDefault();
        /// <summary>
        /// The interval from the previous passing, or from zero without one, must lie between 0 and
        /// 9999.99. A null parsed value on either side makes the difference null, so both
        /// comparisons are false and nothing is flagged. Example: 35.2 after 40.0 gives -4.8, which
        /// is invalid.
        /// </summary>
        public bool HasInvalidInterval
        {
            get
            {
                decimal? value = Passing.ParsedValue - (Previous is null ? 0m : Previous.Passing.ParsedValue);

                return value < 0m || value > 9999.99m;
            }
        }
        public decimal? LapTime
        {
            get
            {
                decimal? value = Passing.ParsedValue;
                decimal? previous = Previous is null ? 0m : Previous.Passing.ParsedValue;
                ClockLapEditorRow derivedPrevious = Previous;

                // The stored lap time is reused only when neither this row nor its previous row
                // has been edited and the owner reports no deleted predecessor.
                if(Baseline is not null && !Passing.IsDirty && derivedPrevious?.Passing.IsDirty != true && !_owner.HasDeletedPredecessor(this))
                    return Baseline.Time;

                // Both passings go through DbSafeDecimal at the owner's precision before
                // subtracting, and the result is rounded to two decimals, half away from zero.
                // Without a previous row the subtraction is from zero.
                return !value.HasValue || !previous.HasValue
                    ? null
                    : decimal.Round(value.Value.DbSafeDecimal(_owner.LapTimePrecision) - previous.Value.DbSafeDecimal(_owner.LapTimePrecision), 2, MidpointRounding.AwayFromZero);
            }
        }

        /// <summary>
        /// These values have no setters of their own, so they depend on this call to notify
        /// bindings when owner or sibling state changes.
        /// </summary>
        internal void RefreshDuration()
        {
            RaisePropertyChanged(nameof(LapTime));
            RaisePropertyChanged(nameof(SourceIndicator));
            RaisePropertyChanged(nameof(HasConflict));
            RaisePropertyChanged(nameof(StoredPassageTime));
            RaisePropertyChanged(nameof(HasInvalidInterval));
        }
    }
}
