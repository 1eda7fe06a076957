/*
 * Represents a live row for one competitor in a race, built from a running-time message plus
 * either an individual or a team competitor. Running time, status and lane come from the message.
 * A separate passing block (distance, time behind, passing time, lap time and lap rank) is visible
 * only while ShowPassing is true, and each of its display values is empty otherwise. SetPassing
 * fills that block and hides it after the configured number of seconds. On a final lap with a
 * championship selected, it instead replaces the block with the competitor's championship
 * standing. Each SetPassing call cancels the previous call's pending delay, and Dispose cancels it
 * and makes later calls return at once.
 */
using System;
using System.Threading;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Prism.Mvvm;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure.Extensions;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.Port.Concrete.Protocols.Scg;
using FenraTor.Scoreboard.Interfaces;

namespace FenraTor.Scoreboard.ViewModels.Scoreboard;

internal class RaceRow : BindableBase, IDisposable
{
    private readonly IAppContext _appContext;
    private Armbands _armband;
    private int _cnr;
    private int? _distance;
    private decimal _lapNumber;
    private decimal _lapRank;
    private decimal _lapTime;
    private decimal _passingTime;
    private decimal _runningTime;
    private ScgRunningTimeStatus _runningTimeStatus;
    private bool _showPassing;
    private decimal? _standingBehind;
    private decimal _standingPoints;
    private int _standingRank;
    private int _startNumber;
    private decimal? _timeBehind;
    private CancellationTokenSource? _passingCancellation;
    private bool _disposed;

    /// <summary>
    /// Runs before either public constructor's body, so _appContext is already set when they read
    /// IsNational.
    /// </summary>
    private RaceRow(RunningTimeMessage message, IAppContext context)
    {
        StartNumber = message.StartNumber;
        Cnr = message.Cnr;
        Armband = (Armbands)message.Armband;
        RunningTimeStatus = message.Status;
        _appContext = context;
        _lapNumber = message.CurrentLap;
    }

    public RaceRow(RunningTimeMessage message, IndividualCompetitor competitor, IAppContext context) : this(message,
        context)
    {
        Name = competitor?.Skater?.ShortName.ToUpper();

        // For a national event whose region has a non-empty identifier, both the location code and
        // the location object come from the region; otherwise both come from the country.
        LocationCode = IsNational && !string.IsNullOrEmpty(competitor?.Skater?.Region?.Identifier)
            ? competitor?.Skater?.Region.Code
            : competitor?.Skater?.Country.Code;

        if (IsNational && !string.IsNullOrEmpty(competitor?.Skater?.Region?.Identifier))
        {
            LocationObject = competitor?.Skater.Region;
        }
        else LocationObject = competitor?.Skater?.Country;

        IsTeam = false;
    }

    public RaceRow(RunningTimeMessage message, TeamCompetitor competitor, IAppContext context) : this(message, context)
    {
        Name = competitor?.Name;
        LocationCode = competitor?.Country.Code;
        // For teams LocationObject holds the country code string itself, whereas individual rows
        // hold the region or country object.
        LocationObject = competitor?.Country.Code;
        IsTeam = true;
    }

    /// <summary>
    /// Every passing display value depends on ShowPassing, so the setter re-raises all of them even
    /// when the flag keeps its value. SetPassing relies on this to refresh the display after it
    /// changes standing values.
    /// </summary>
    public bool ShowPassing
    {
        get => _showPassing;
        set
        {
            SetProperty(ref _showPassing, value);
            RaisePropertyChanged(nameof(DistanceDisplayValue));
            RaisePropertyChanged(nameof(TimeBehindDisplayValue));
            RaisePropertyChanged(nameof(PassingTimeDisplayValue));
            RaisePropertyChanged(nameof(LapTimeDisplayValue));
            RaisePropertyChanged(nameof(DistanceDisplayValue));
            RaisePropertyChanged(nameof(LapRankDisplayValue));
            RaisePropertyChanged(nameof(IsSlowerLap));
        }
    }

    public bool IsTeam { get; }
    /// <summary>
    /// Individual rows show the lap distance, e.g. 500 gives "500M", and show nothing when no
    /// distance is set. Team rows show the lap number with one decimal, e.g. "LAP: 3.0".
    /// </summary>
    public string DistanceDisplayValue
    {
        get{
            if (!ShowPassing) return string.Empty;
            if(!IsTeam) return Distance == null ? string.Empty : $"{Distance.Value}M";
            return $"LAP: {LapNumber:0.0}";
        }
    }

    /// <summary>
    /// Once SetPassing has stored a standing, the points behind replace the time behind.
    /// </summary>
    public string TimeBehindDisplayValue
    {
        get
        {
            if (StandingBehind != null) return ShowPassing ? StandingBehind.Value.ToDisplayTimeBehind(2) : string.Empty;
            if (!ShowPassing || !TimeBehind.HasValue) return string.Empty;
            return TimeBehind.Value.ToDisplayTimeBehind(2);
        }
    }

    /// <summary>
    /// A positive point total replaces the passing time and is formatted with three decimals, e.g.
    /// 12.5 gives "12.500".
    /// </summary>
    public string PassingTimeDisplayValue
    {
        get
        {
            if (StandingPoints > 0)
                return ShowPassing ? StandingPoints.ToString("0.000") : string.Empty;
            return ShowPassing ? PassingTime.ToDisplayTime() : string.Empty;
        }
    }

    public string LapTimeDisplayValue
        => ShowPassing && LapTime > 0 ? LapTime.ToDisplayTime(_appContext.LapTimePrecision) : string.Empty;

    /// <summary>
    /// A positive standing rank replaces the lap rank, and either one is shown in brackets, e.g.
    /// "(3)".
    /// </summary>
    public string LapRankDisplayValue
    {
        get
        {
            if (StandingRank > 0) return ShowPassing ? $"({StandingRank})" : string.Empty;
            return ShowPassing ? $"({LapRank})" : string.Empty;
        }
    }

    /// <summary>
    /// False when TimeBehind is null, because the lifted comparison with null is false.
    /// </summary>
    public bool IsSlowerLap => TimeBehind > 0;


    public ScgRunningTimeStatus RunningTimeStatus
    {
        get => _runningTimeStatus;
        set
        {
            SetProperty(ref _runningTimeStatus, value);
            RaisePropertyChanged(nameof(RunningTimeDisplayValue));
        }
    }

    public int StartNumber
    {
        get => _startNumber;
        set => SetProperty(ref _startNumber, value);
    }

    public int Cnr
    {
        get => _cnr;
        set => SetProperty(ref _cnr, value);
    }

    public bool IsNational => _appContext.SelectedEvent?.IsNational ?? false;

    public Armbands Armband
    {
        get => _armband;
        set => SetProperty(ref _armband, value);
    }

    public string? Name { get; }

    public string? LocationCode { get; }

    public object? LocationObject { get; }

    public decimal LapNumber
    {
        get => _lapNumber;
        set => SetProperty(ref _lapNumber, value);
    }

    public decimal RunningTime
    {
        get => _runningTime;
        set
        {
            SetProperty(ref _runningTime, value);
            RaisePropertyChanged(nameof(RunningTimeDisplayValue));
        }
    }

    /// <summary>
    /// A false start passes a precision of 1 to ToDisplayTime, and every other status uses its
    /// default.
    /// </summary>
    public string RunningTimeDisplayValue => RunningTimeStatus == ScgRunningTimeStatus.FalseStart
        ? RunningTime.ToDisplayTime(1)
        : RunningTime.ToDisplayTime();

    /// <summary>
    /// Odd armband values give "OUT" and even values give "IN", e.g. 3 gives "OUT".
    /// </summary>
    public string Lane => ((int)(Armband)) % 2 != 0 ? "OUT" : "IN";

    public decimal LapRank
    {
        get => _lapRank;
        set => SetProperty(ref _lapRank, value);
    }

    public int? Distance
    {
        get => _distance;
        set => SetProperty(ref _distance, value);
    }

    public decimal PassingTime
    {
        get => _passingTime;
        set => SetProperty(ref _passingTime, value);
    }

    public int StandingRank
    {
        get => _standingRank;
        set => SetProperty(ref _standingRank, value);
    }

    public decimal StandingPoints
    {
        get => _standingPoints;
        set => SetProperty(ref _standingPoints, value);
    }

    public decimal? StandingBehind
    {
        get => _standingBehind;
        set => SetProperty(ref _standingBehind, value);
    }

    public decimal LapTime
    {
        get => _lapTime;
        set => SetProperty(ref _lapTime, value);
    }

    public decimal? TimeBehind
    {
        get => _timeBehind;
        set
        {
            SetProperty(ref _timeBehind, value);
            RaisePropertyChanged(nameof(IsSlowerLap));
        }
    }

    /// <summary>
    /// Marks the row first so that any later SetPassing call returns at once, then cancels a
    /// pending display delay and hides the passing block. The token source itself is disposed by
    /// the SetPassing call that created it.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        _passingCancellation?.Cancel();
        ShowPassing = false;
    }

    /// <summary>
    /// lapDiff supplies the lap rank in Item1 and the time behind in Item2.
    /// </summary>
    public async Task SetPassing(IScoreboardAppContext appContext, Competition? competition, PassageMessage message,
        (int, decimal?, decimal?) lapDiff)
    {
        const int iceTime = 1;

        if (_disposed) return;

        // Cancels any earlier call's pending delay, so only the newest passing decides when the
        // block hides.
        _passingCancellation?.Cancel();

        CancellationTokenSource cancellation = new();
        _passingCancellation = cancellation;
        CancellationToken token = cancellation.Token;

        try
        {
            // Standing values are cleared through their fields without notifications. The
            // ShowPassing assignment below re-raises the display values that read them.
            _standingBehind = null;
            _standingPoints = 0;
            _standingRank = 0;
            TimeBehind = lapDiff.Item2;
            // A negative display time is clamped to 0, so the block hides without waiting.
            int delay = Math.Max(0, appContext.PassingDisplayTime);
            LapRank = lapDiff.Item1;
            // Only individual distances carry a lap distance, read at the lap minus one, e.g. lap
            // 3 reads index 2. Other distance types keep the previous Distance.
            if (competition?.Distance?.DistanceType == DistanceType.IndividualDistance)
                Distance = competition.Distance.LapDistance((int)message.Lap - 1);

            LapNumber = message.Lap;
            LapTime = message.LapTime;
            PassingTime = message.Time;
            ShowPassing = true;

            // A null lap count makes the comparison false, which leaves only IsFinalLap to mark
            // the final lap.
            bool finalLap = message.IsFinalLap ||
                            message.Lap >= competition?.Distance?.Laps;

            int? championshipId = appContext.SelectedChampionship?.ChampionshipId;

            if (championshipId != null && finalLap)
            {
                // Waits half the display time before swapping the lap data for the standing, e.g.
                // 10 seconds for the default of 20.
                await Task.Delay(TimeSpan.FromSeconds(delay / 2.0), token);
                using var context = appContext.GetDbContext();
                var standing = context.Set<Standing>()
                    .FirstOrDefault(x => x.ChampionshipId == championshipId.Value && x.Competitor.CNR == message.Cnr);

                if (standing != null)
                {
                    // A lap time of 0 and a null distance blank those display values, and
                    // TimeBehind of 1 makes IsSlowerLap true. ShowPassing is already true, but
                    // assigning it again raises the display values for the new standing.
                    StandingRank = standing.Rank.GetValueOrDefault();
                    StandingPoints = standing.TotalPoints.GetValueOrDefault();
                    LapTime = 0;
                    TimeBehind = iceTime;
                    Distance = null;
                    StandingBehind = standing.PointsBehind;
                    ShowPassing = true;
                }
            }

            // On a final lap the block is never hidden here and stays until the next SetPassing or
            // Dispose.
            if (!finalLap)
            {
                await Task.Delay(TimeSpan.FromSeconds(delay), token);
                ShowPassing = false;
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Cancelled by a newer passing or disposal; nothing else to update.
        }
        finally
        {
            // Clears the field only when no newer call has replaced it, so a later call's source
            // is not lost.
            if (ReferenceEquals(_passingCancellation, cancellation))
                _passingCancellation = null;

            cancellation.Dispose();
        }
    }
}
