/*
 * Holds one competitor's result row as a bindable object, pairing the stored result time with a
 * clock's timing time and clock result. Setters go through SetProperty and raise change notices
 * for the derived properties: ResultTime and TimingTime refresh ClockDiff, TimingTime and
 * ClockResultTime refresh IsSynced, Status refreshes StatusString, and BinaryImage refreshes
 * HasFinishPhoto. StatusString maps statuses to short codes in both directions, ResetClockResult
 * clears the clock-derived fields, and SetTimeComparison builds a multi-line text comparing each
 * clock's time with a final time.
 */
using System.Text;
using Prism.Mvvm;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure.Extensions;

namespace FenraTor.PhotoFinish.Models;

public class ResultRow:BindableBase
{
    private System.Int32 _clockId;

    private System.Int32 _clockResultId;

    private System.Nullable<int> _clockResultRank;

    private System.Nullable<decimal> _clockResultTime;

    private System.Int32 _cnr;

    private System.Int32 _competitionId;

    private System.Int32 _competitorId;

    private String _country;

    private System.String _name;

    private System.Int32 _resultId;

    private System.Nullable<decimal> _resultTime;

    private Lanes _startLane;

    private System.Int32 _startNumber;

    private System.Nullable<ResultStatus> _status;

    private System.Nullable<decimal> _timingTime;

    private string? _timeComparison;

    public int CompetitionId
    {
        get => _competitionId;
        set => SetProperty(ref _competitionId, value);
    }

    public int ResultId
    {
        get => _resultId;
        set => SetProperty(ref _resultId, value);
    }

    public int ClockResultId
    {
        get => _clockResultId;
        set => SetProperty(ref _clockResultId, value);
    }

    public int ClockId
    {
        get => _clockId;
        set => SetProperty(ref _clockId, value);
    }

    public int CompetitorId
    {
        get => _competitorId;
        set => SetProperty(ref _competitorId, value);
    }

    public int Cnr
    {
        get => _cnr;
        set => SetProperty(ref _cnr, value);
    }

    public int StartNumber
    {
        get => _startNumber;
        set => SetProperty(ref _startNumber, value);
    }

    private byte[] _binaryImage;

    private System.Nullable<System.Int32> _capNumber;

    public int? CapNumber
    {
        get => _capNumber;
        set => SetProperty(ref _capNumber, value);
    }

    public Lanes StartLane
    {
        get => _startLane;
        set => SetProperty(ref _startLane, value);
    }

    public String Name
    {
        get => _name;
        set => SetProperty(ref _name, value);
    }

    public String Country
    {
        get => _country;
        set => SetProperty(ref _country, value);
    }

    public decimal? ResultTime
    {
        get => _resultTime;
        set
        {
            // SetProperty returns false for an unchanged value, so ClockDiff is only re-announced
            // on a real change.
            if (SetProperty(ref _resultTime, value)) RaisePropertyChanged(nameof(ClockDiff));
        }
    }

    public decimal? TimingTime
    {
        get => _timingTime;
        set
        {
            if (SetProperty(ref _timingTime, value))
            {
                RaisePropertyChanged(nameof(ClockDiff));
                RaisePropertyChanged(nameof(IsSynced));
            }
        }
    }

    /// <summary>
    /// Null when either time is null; for example a result of 40.12 and a timing of 40.10 give
    /// 0.02.
    /// </summary>
    public decimal? ClockDiff => _resultTime - _timingTime;

    public ResultStatus? Status
    {
        get => _status;
        set
        {
            // Unlike the other setters, StatusString is announced even when Status did not change.
            SetProperty(ref _status, value);
            RaisePropertyChanged(nameof(StatusString));
        }
    }

    public decimal? ClockResultTime
    {
        get => _clockResultTime;
        set
        {
            if (SetProperty(ref _clockResultTime, value))
            {
                RaisePropertyChanged(nameof(IsSynced));
            }
        }
    }

    /// <summary>
    /// True only when both the clock result time and the timing time have values and are equal; a
    /// missing value on either side gives false.
    /// </summary>
    public bool IsSynced
    {
        get
        {
            var skatingTime = ClockResultTime;
            if (skatingTime.HasValue)
            {
                var timingTime = TimingTime;
                if (timingTime.HasValue)
                    return skatingTime == timingTime;
            }
            return false;
        }
    }

    public int? ClockResultRank
    {
        get { return _clockResultRank; }
        set
        {
            SetProperty(ref _clockResultRank, value);
        }
    }

    public string? TimeComparison
    {
        get => _timeComparison;
        set => SetProperty(ref _timeComparison, value);
    }

    /// <summary>
    /// Read from the backing field, so it depends on the BinaryImage setter to announce changes.
    /// </summary>
    public bool HasFinishPhoto => _binaryImage!=null;

    public byte[] BinaryImage
    {
        get => _binaryImage;
        // The callback runs only when SetProperty actually stores a different array reference.
        set => SetProperty(ref _binaryImage, value, () => RaisePropertyChanged(nameof(HasFinishPhoto)));
    }

        public string StatusString
        {
            get
            {
                // A null status shows as an empty string, the same as Finished.
                if (Status == null) return "";

                // A status value outside the listed cases throws.
                return Status switch
                {
                    ResultStatus.Finished => "",
                    ResultStatus.Eliminated => "ELM",
                    ResultStatus.DidNotFinish => "DNF",
                    ResultStatus.Disqualified => "DQ",
                    ResultStatus.DidNotStart => "DNS",
                    ResultStatus.Withdrawn => "WDR",
                    _ => throw new ArgumentOutOfRangeException("Status not implemented")
                };
            }
            // Accepts "(none)", which clears Status, and the five codes the getter produces; any
            // other string, null included, throws.
            set
            {
                switch (value)
                {
                    case "(none)":
                        Status = null;
                        break;
                    case "DNF":
                        Status = ResultStatus.DidNotFinish;
                        break;
                    case "ELM":
                        Status = ResultStatus.Eliminated;
                        break;
                    case "DQ":
                        Status = ResultStatus.Disqualified;
                        break;
                    case "DNS":
                        Status = ResultStatus.DidNotStart;
                        break;
                    case "WDR":
                        Status = ResultStatus.Withdrawn;
                        break;
                    default: throw new ArgumentOutOfRangeException("Unkown status string:" + value);
                }
            }
        }

        /// <summary>
        /// Clears only the clock-related fields and keeps ResultTime, TimingTime and the photo;
        /// nulling ClockResultTime also makes IsSynced false.
        /// </summary>
        public void ResetClockResult()
        {
            ClockResultTime = null;
            Status = null;
            ClockResultId = 0;
            ClockResultRank = null;
        }

        /// <summary>
        /// Builds an optional FINAL TIME line, then one entry per clock result ordered by
        /// Clock.Priority, each caption padded to 12 characters before the colon.
        /// </summary>
        public void SetTimeComparison(List<ClockResult> results, decimal? finalTime)
        {
            var sb = new StringBuilder();

            if (finalTime != null)
            {
                var caption = "FINAL TIME".PadRight(12);
                // AppendLine ends this line, so the first clock entry starts on its own line
                // without a separator.
                sb.AppendLine($"{caption}: {finalTime.Value.ToDisplayTime()}");
            }

            var orderedResults = results.OrderBy(x => x.Clock.Priority).ToArray();

            for (var i = 0; i < orderedResults.Length; i++)
            {
                // Separators go before every entry but the first, so the text has no trailing
                // newline; an entry with no time still gets its separator and stays empty.
                if (i > 0)
                    sb.Append('\n');

                var clockResult = orderedResults[i];

                if (clockResult.Time != null)
                {
                    // The caption is the clock type name in upper case.
                    var caption = clockResult.Clock.ClockType.ToString().ToUpper().PadRight(12);
                    sb.Append($"{caption}: {clockResult.Time.Value.ToDisplayTime()}");

                    if (finalTime != null)
                    {
                        var diff = clockResult.Time - finalTime;
                        // Matching times get no suffix; otherwise, for example, a clock time of
                        // 40.15 against a final time of 40.10 appends 0.05 as formatted by
                        // ToDisplayTimeBehind.
                        if (diff != 0)
                        {
                            sb.Append($" {(clockResult.Time.Value - finalTime.Value).ToDisplayTimeBehind()}");
                        }
                    }
                }
            }

            TimeComparison = sb.ToString();
        }
}
