/*
 * Keeps a timing display in step with running-time and passage messages raised by the application
 * clock. Running-time messages pick the competition, load its race count, keep one row per active
 * competitor number and update that row's running time. Passage messages add lap times to an
 * in-memory lap store and hand them to the matching row. Both paths advance the pair key and
 * completed lap that feed the reference state, whose changes, like the top-five helper's, are
 * forwarded as this view model's properties. Dispose detaches every handler attached here and
 * disposes the rows, the top-five helper and the reference state.
 */
using System.ComponentModel;
using System.Data.Entity;
using System.Windows.Data;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.DAL.Utilities;
using FenraTor.Infrastructure;
using FenraTor.Port.Abstract;
using FenraTor.Port.Concrete.Protocols.Scg;
using FenraTor.Scoreboard.Interfaces;
using FenraTor.Scoreboard.Models;
using FenraTor.Scoreboard.Resources.I18N;
using FenraTor.Scoreboard.Services.Timing;

namespace FenraTor.Scoreboard.ViewModels.Scoreboard;

public class TimingViewModel : ViewModel, IDisposable
{
    /// <summary>
    /// Backs Races; a row is always disposed before it leaves this list.
    /// </summary>
    private readonly BindingList<RaceRow> _races = new();
    private readonly IApplicationClock _appClock;
    private readonly IScoreboardAppContext _appContext;
    private Competition _competition;
    private int _currentRaceNumber;
    private readonly Event _event;
    private int _totalRaces;
    private readonly InMemoryLapStore _lapStore;
    private readonly TimingTopFive _topFive;
    private readonly TimingReferenceState _referenceState;
    /// <summary>
    /// Competition id, start number and sorted active competitor numbers; a new key starts a new
    /// pair and resets the completed lap.
    /// </summary>
    private string _referencePairKey;
    /// <summary>
    /// Highest lap known as completed for the current pair, raised by passages and by the distance
    /// in running-time messages.
    /// </summary>
    private decimal _completedReferenceLap;
    private bool _disposed;
    private readonly System.Resources.ResourceManager _rm = new(typeof(Strings));

    /// <summary>
    /// Builds the reference provider from the context's db context factory; the internal overload
    /// lets a provider and a delay function be supplied instead.
    /// </summary>
    public TimingViewModel(IScoreboardAppContext appContext)
        : this(appContext, new TimingReferenceProvider(appContext.GetDbContext))
    {
    }

    internal TimingViewModel(
        IScoreboardAppContext appContext,
        ITimingReferenceProvider referenceProvider,
        Func<TimeSpan, CancellationToken, Task> referenceDelay = null
    )
    {
        _appContext = appContext;
        _appClock = appContext.ApplicationClock;
        // With no clock no messages arrive, and Dispose skips unsubscribing.
        if (_appClock != null)
        {
            _appClock.OnReceiveRunningTime += OnReceiveRunningTime;
            _appClock.OnReceivedPassage += OnReceivedPassage;
        }
        // Without a selected event _event stays null, and OnReceiveRunningTime then ignores every
        // message.
        if (appContext.SelectedEvent != null)
        {
            using var dbContext = appContext.GetDbContext();
            var eventId = appContext.SelectedEvent.EventId;
            _event = dbContext
                .Set<Event>()
                .Include(x => x.Track)
                .FirstOrDefault(x => x.EventId == eventId);
        }
        Races = new BindingListCollectionView(_races);
        // Rows that share a start number are shown under one group.
        Races.GroupDescriptions.Add(new PropertyGroupDescription(nameof(RaceRow.StartNumber)));

        _lapStore = new InMemoryLapStore(_appContext.GetDbContext)
        {
            LapTimePrecision = appContext.LapTimePrecision
        };

        // The national flag is true only when the event was found and is national.
        _topFive = new TimingTopFive(appContext, _event?.IsNational == true);
        _topFive.PropertyChanged += OnTopFivePropertyChanged;

        _referenceState = new TimingReferenceState(appContext, _event, referenceProvider, referenceDelay);
        _referenceState.PropertyChanged += OnReferenceChanged;
        _appContext.PropertyChanged += OnSettingsChanged;
    }

    public ICollectionView Races { get; }

    public ICollectionView TopResults => _topFive.Results;

    /// <summary>
    /// Needs both the display settings choosing top five and the helper's own flag;
    /// OnSettingsChanged and OnTopFivePropertyChanged raise it when either changes.
    /// </summary>
    public bool ShowTopFive => _appContext.TimingDisplaySettings.ExtraInformation == TimingExtraInformation.TopFive && _topFive.ShowTopFive;
    public bool ShowComparison => _referenceState.IsActive;
    public TimingReferenceSnapshot Reference => _referenceState.Reference;

    private void OnReferenceChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        RaisePropertyChanged(nameof(Reference));
        RaisePropertyChanged(nameof(ShowComparison));
    }

    private void OnSettingsChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        if (args.PropertyName != nameof(IScoreboardAppContext.TimingDisplaySettings)) return;
        RaisePropertyChanged(nameof(ShowTopFive));
        // The reference is recomputed from the current pair state after a display-settings change.
        UpdateReference();
    }

    private void UpdateReference() => _referenceState.Update(Competition, _topFive.IsSinglePair, _referencePairKey, _completedReferenceLap);

    private void OnTopFivePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(TimingTopFive.ShowTopFive)) RaisePropertyChanged(nameof(ShowTopFive));
    }
    
    public Competition Competition
    {
        get => _competition;
        set => this.SetProperty(ref _competition, value, () =>
        {
            RaisePropertyChanged(nameof(CompetitionTitle));
            // The lap store follows the competition so new laps are stored against it.
            _lapStore.Competition = value;
        });
    }

    public int TotalRaces
    {
        get => _totalRaces;
        set => this.SetProperty(ref _totalRaces, value, () => { RaisePropertyChanged(nameof(NumberOutOfTotal)); });
    }
    
    public int CurrentRaceNumber
    {
        get => _currentRaceNumber;
        set => this.SetProperty(ref _currentRaceNumber, value, () =>
        {
            RaisePropertyChanged(nameof(NumberOutOfTotal));
            // The lap store is reloaded whenever the pair number changes.
            _lapStore.Reload();            
        });
    }

    public int PassingDisplayTime => _appContext.PassingDisplayTime;

    /// <summary>
    /// For pair 3 of 12 this gives the label text followed by ": 3/12".
    /// </summary>
    public string NumberOutOfTotal => $"{_rm.GetString("TimingViewPair_Label")}: {CurrentRaceNumber}/{TotalRaces}";
    public string CompetitionTitle => Competition?.Name.ToUpper();
    
    public void Dispose()
    {
        // Makes Dispose repeatable; the flag also makes later clock messages return early.
        if (_disposed) return;
        _disposed = true;
        _appContext.PropertyChanged -= OnSettingsChanged;
        _referenceState.PropertyChanged -= OnReferenceChanged;
        _referenceState.Dispose();
        _topFive.Dispose();
        _topFive.PropertyChanged -= OnTopFivePropertyChanged;
        ClearRows();
        if (_appClock == null) return;
        _appClock.OnReceiveRunningTime -= OnReceiveRunningTime;
        _appClock.OnReceivedPassage -= OnReceivedPassage;
    }

    private void ClearRows()
    {
        foreach (var raceRow in _races) raceRow.Dispose();
        _races.Clear();
    }

    /// <summary>
    /// As an async void handler its exceptions can't reach a caller, so failures from SetPassing
    /// are logged here instead.
    /// </summary>
    private async void OnReceivedPassage(object sender, ScgPassageEventArgs e)
    {
        // Passages for another competition, or with no competition loaded, are ignored, as are
        // competitor numbers without a row.
        if (_disposed || e.PassageMessage.CompetitionId != Competition?.CompetitionId) return;
        var message = e.PassageMessage;
        var raceRow = _races.FirstOrDefault(x => x.Cnr == message.Cnr);
        if (raceRow is null) return;
        // Max keeps the lap from going back: with lap 3 completed, a late lap 2 passage leaves it
        // at 3.
        _completedReferenceLap = Math.Max(_completedReferenceLap, message.Lap);
        UpdateReference();
        // The lap is stored first, and SetPassing receives the lap times the store returns.
        var lapTimes = _lapStore.AddLapTime(message.Cnr, message.Lap, message.Time);
        try { await raceRow.SetPassing(_appContext, Competition, message, lapTimes); }
        catch(Exception error) { FenraTorEventSource.Log.Error($"Scoreboard passage display failed: {error}"); }
    }

    private void OnReceiveRunningTime(object sender, ScgRunningTimeEventArgs e)
    {
        if (_disposed || _event is null) return;
        var message = e.RunningTimeMessage;
        // A new competition id clears the top five, reference, rows and comparison competitor
        // before loading the new competition.
        if (message.CompetitionId != Competition?.CompetitionId)
        {
            _topFive.Reset();
            _referencePairKey = null;
            _completedReferenceLap = 0m;
            _referenceState.Update(null, false, null, 0m);
            ClearRows();

            _lapStore.CompareCnr = null;
            // Values are zeroed first so that, if the lookup finds nothing, the view shows no
            // competition and 0/0.
            Competition = null;
            CurrentRaceNumber = 0;
            TotalRaces = 0;
            using var dbContext = _appContext.GetDbContext();
            Competition = dbContext.Set<Competition>()
                .FirstOrDefault(x => x.EventId == _event.EventId && x.CompetitionId == message.CompetitionId);
            if (Competition is null) return;
            // Total is the highest start number among the competition's results, or 0 when it has
            // none; start numbers 1 to 12 give 12.
            TotalRaces = dbContext.Set<Result>()
                .Where(x => x.CompetitionId == Competition.CompetitionId)
                .Max(x => (int?)x.StartNumber) ?? 0;
        }

        // Without a distance the message only does the reset above.
        if (Competition?.Distance is null) return;
        // A missing active list counts as empty, which removes every row below.
        var activeRaces = message.ActiveCompetitors ?? [];

        _topFive.Update(Competition, message);
        // ToList copies the matches so rows can be removed from _races while looping.
        foreach (var raceRow in _races.Where(x => !activeRaces.Contains(x.Cnr)).ToList())
        {
            raceRow.Dispose();
            _races.Remove(raceRow);
        }

        // A row matches only on both start number and competitor number.
        var raceRowModel = _races.FirstOrDefault(x => x.StartNumber == message.StartNumber && x.Cnr == message.Cnr);
        if (raceRowModel is null)
        {
            using var dbContext = _appContext.GetDbContext();
            // The current pair is the highest start number among results of active competitors,
            // recomputed only when a new row is needed.
            CurrentRaceNumber = dbContext.Set<Result>()
                .Where(x => x.CompetitionId == Competition.CompetitionId && activeRaces.Contains(x.Competitor.CNR))
                .Max(x => (int?)x.StartNumber) ?? 0;
            switch (Competition.Distance.DistanceType)
            {
                case DistanceType.IndividualDistance:
                {
                    var individualCompetitor = dbContext.Set<IndividualCompetitor>()
                        .Include(x => x.Skater)
                        .FirstOrDefault(x => x.CNR == message.Cnr && x.EventId == _event.EventId);
                    if(individualCompetitor is not null) raceRowModel = new RaceRow(message, individualCompetitor, _appContext);
                    break;
                }
                // Team pursuit, team sprint and team relay distances all show a team competitor;
                // any other distance type adds no row.
                case DistanceType.TeamPursuit:
                case DistanceType.TeamSprint:
                case DistanceType.TeamRelay:
                {
                    var teamCompetitor = dbContext.Set<TeamCompetitor>()
                        .FirstOrDefault(x => x.CNR == message.Cnr && x.EventId == _event.EventId);
                    if(teamCompetitor is not null) raceRowModel = new RaceRow(message, teamCompetitor, _appContext);
                    break;
                }
            }
            if(raceRowModel is not null) _races.Add(raceRowModel);
            // The rank 1 result's competitor number becomes the lap store's comparison; null when
            // no result has rank 1.
            var leader = dbContext.Set<Result>().Include(x => x.Competitor)
                .FirstOrDefault(x => x.CompetitionId == Competition.CompetitionId && x.Rank == 1);
            _lapStore.CompareCnr = leader?.Competitor?.CNR;
        }

        // Competition 7, start number 3 and active numbers 12 and 5 give "7:3:5,12".
        var pairKey = string.Join(":", Competition.CompetitionId, message.StartNumber, string.Join(",", activeRaces.OrderBy(x => x)));
        // A Start message for a row whose last status wasn't Start means the same pair restarted,
        // so the reference is reset even though the key is unchanged.
        var resetReference = message.Status == ScgRunningTimeStatus.Start && raceRowModel is not null
                             && raceRowModel.RunningTimeStatus != ScgRunningTimeStatus.Start;
        if (pairKey != _referencePairKey || resetReference)
        {
            _referencePairKey = pairKey;
            // At start no lap is completed; otherwise the lap is derived from the distance already
            // covered.
            _completedReferenceLap = message.Status == ScgRunningTimeStatus.Start
                ? 0m
                : TimingReferenceSelection.CompletedLap(Competition.Distance, message.Distance);
        }
        else if (message.Status != ScgRunningTimeStatus.Start)
        {
            // Within the same pair the completed lap only grows.
            _completedReferenceLap = Math.Max(
                _completedReferenceLap,
                TimingReferenceSelection.CompletedLap(Competition.Distance, message.Distance));
        }
        UpdateReference();

        if (raceRowModel is not null)
        {
            // The row is updated last so resetReference above saw its previous status.
            raceRowModel.RunningTime = message.Time;
            raceRowModel.RunningTimeStatus = message.Status;
        }
    }
}
