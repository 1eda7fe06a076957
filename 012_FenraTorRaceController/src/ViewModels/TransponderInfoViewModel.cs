/*
 * Shows live transponder readings from a transponder pulse router in a grid that the user can
 * sort, filter and group. The constructor turns the router's arrival event into an observable that
 * is cut into one-second batches. Each batch is merged into rows keyed by transponder ID and loop,
 * under a lock that WPF also uses to synchronize the collections. After each merge, rows are
 * flagged by whether their Cnr matches a race, rows idle for over 60 seconds are dropped, and the
 * loop choices are rebuilt. The view filters rows by the selected loop and the active-race flag,
 * and can group them by loop.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Windows.Data;
using Prism.Mvvm;
using FenraTor.Infrastructure;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.Port.Concrete.Protocols.Transponder;
using FenraTor.RaceController.Controllers.Models;
using FenraTor.RaceController.Interfaces;
using FenraTor.RaceController.PulseRouters;
using FenraTor.RaceController.Support;

namespace FenraTor.RaceController.ViewModels;

public class TransponderInfoViewModel : ViewModel, IDisposable
{
    private readonly ObservableCollection<TransponderInfoRow> _infoCollection;
    private readonly ObservableCollection<LoopChoice> _loopChoices;
    private readonly ObservableRaceCollection _races;
    private readonly ObservableCollection<ClockResultViewModel> _results;
    private readonly IDisposable _transponderRx;
    /// <summary>
    /// Both collections are registered with this lock, and ProcessTransponder holds it for a whole
    /// batch, so WPF never reads them halfway through an update.
    /// </summary>
    private readonly object _infoCollectionLock = new();
    private LoopChoice _selectedChoice;
    private bool _showActiveRaceOnly;
    private bool _showLoopSummary;

    public TransponderInfoViewModel(IFenraTorContext appContext, IRaceController raceController,
        IClockResultsController clockResultsController)
    {
        _races = raceController.Races;

        _infoCollection = new ObservableCollection<TransponderInfoRow>();
        BindingOperations.EnableCollectionSynchronization(_infoCollection, _infoCollectionLock);

        InfoCollectionView = CollectionViewSource.GetDefaultView(_infoCollection);
        InfoCollectionView.SortDescriptions.Add(new SortDescription("LastUpdate", ListSortDirection.Descending));

        InfoCollectionView.Filter = InfoFilter;

        _results = clockResultsController.Results;

        _loopChoices = new ObservableCollection<LoopChoice>();
        BindingOperations.EnableCollectionSynchronization(_loopChoices, _infoCollectionLock);

        // This first choice has a null LoopId, which means "All". UpdateLoops never removes it,
        // because it skips choices with a null LoopId.
        _loopChoices.Add(new LoopChoice());

        LoopCollectionView = new ListCollectionView(_loopChoices);

        SelectedChoice = _loopChoices.FirstOrDefault();

        // Rows are changed in place rather than replaced, so live shaping is what makes the view
        // re-sort and re-filter when LastUpdate, Loop or ActiveRace changes.
        if (InfoCollectionView is ICollectionViewLiveShaping l)
        {
            l.LiveSortingProperties.Add("LastUpdate");
            l.LiveFilteringProperties.Add("Loop");
            l.LiveFilteringProperties.Add("ActiveRace");
            l.LiveFilteringProperties.Add("LastUpdate");
            l.IsLiveSorting = true;
            l.IsLiveFiltering = true;
        }

        // With any other router there is no subscription, and _transponderRx stays null; this is
        // why Dispose uses a null-conditional call.
        if (raceController.PulseRouter is not TransponderPulseRouter router) return;

        // Buffer comes after ObserveOn, so batches arrive from the buffer's timer. It also emits
        // empty lists every second, so stale rows still expire when no readings come in.
        var transponderBatches = (
            from x in Observable.FromEventPattern<TransponderInfo>(
                h => router.OnTransponderArrived += h,
                h => router.OnTransponderArrived -= h)
            select x.EventArgs
        )
            .ObserveOn(new SynchronizationContextScheduler(SynchronizationContext.Current ?? new()))
            .SubscribeOn(Scheduler.Default)
            .Buffer(TimeSpan.FromSeconds(1));

        _transponderRx = transponderBatches.Subscribe(ProcessTransponder);
    }

    public ICollectionView InfoCollectionView { get; }

    public ListCollectionView LoopCollectionView { get; }

    public LoopChoice SelectedChoice
    {
        get => _selectedChoice;
        set
        {
            SetProperty(ref _selectedChoice, value);
            // The selected loop is not a row property, so live filtering cannot notice a change to
            // it; Refresh runs InfoFilter again on every row.
            InfoCollectionView.Refresh();
        }
    }

    public bool ShowActiveRaceOnly
    {
        get => _showActiveRaceOnly;
        set
        {
            SetProperty(ref _showActiveRaceOnly, value);
            InfoCollectionView.Refresh();
        }
    }

    public bool ShowLoopSummary
    {
        get => _showLoopSummary;
        set
        {
            SetProperty(ref _showLoopSummary, value);
            if (_showLoopSummary)
            {
                InfoCollectionView.GroupDescriptions.Clear();
                InfoCollectionView.GroupDescriptions.Add(new PropertyGroupDescription("Loop"));
            }
            else
            {
                InfoCollectionView.GroupDescriptions.Clear();
            }
        }
    }

    public void Dispose()
    {
        _transponderRx?.Dispose();
    }

    /// <summary>
    /// A reading updates the row that has the same TransponderId and Loop. For example, one
    /// transponder seen on two loops gives two rows. CompetitorName becomes null when no clock
    /// result has a matching CompetitorId.
    /// </summary>
    private void ProcessTransponder(IList<TransponderInfo> transponders)
    {
        lock (_infoCollectionLock)
        {
        foreach (var transponder in transponders)
        {
            var row = _infoCollection.FirstOrDefault(x => x.TransponderId == transponder.TransponderId && x.Loop == transponder.Loop);
            if (row == null)
            {
                row = new TransponderInfoRow { TransponderId = transponder.TransponderId, Loop = transponder.Loop };
                _infoCollection.Add(row);
            }

            row.Cnr = transponder.Cnr;
            row.Hits = transponder.Hits;
            row.SignalStrength = transponder.SignalStrength;
            row.RawTime = transponder.RawTime;
            row.TransponderCode = transponder.TransponderCode;
            row.CompetitorName = _results.FirstOrDefault(x => x.CompetitorId == transponder.CompetitorId)?.CompetitorShortName;

            // This timestamp drives the descending sort and the 60-second expiry in RemoveOldInfo.
            row.LastUpdate = DateTime.Now;
        }

        // The order matters. Loops are rebuilt after expiry, so a loop whose rows have all expired
        // drops out of the choices.
        SetActiveRaces();
        RemoveOldInfo();
        UpdateLoops();
        }
    }

    private bool InfoFilter(object o)
    {
        if (o is not TransponderInfoRow row) return true;

        // A choice with a null LoopId, or no choice at all, matches every row.
        var matchesLoop = SelectedChoice?.LoopId == null || SelectedChoice?.LoopId == row.Loop.Id;

        if (ShowActiveRaceOnly)
            return row.ActiveRace == ShowActiveRaceOnly && matchesLoop;

        return matchesLoop;
    }

    private void SetActiveRaces()
    {
        // A row is active when any race in the race collection has a CNR equal to the row's Cnr.
        foreach (var row in _infoCollection) row.ActiveRace = _races.Any(x => x.CNR == row.Cnr);
    }

    private void UpdateLoops()
    {
        var loops = _infoCollection.Select(x => x.Loop).Distinct().ToList();

        foreach (var loop in loops)
            if (_loopChoices.All(x => x.LoopId != loop.Id))
                _loopChoices.Add(new LoopChoice { LoopId = loop.Id });

        // This removes choices whose loop no longer appears on any row, while the "All" entry is
        // kept. The ToList call lets the loop remove items from _loopChoices while iterating.
        foreach (var row in _loopChoices.Where(x => loops.All(y => y.Id != x.LoopId) && x.LoopId != null).ToList())
            _loopChoices.Remove(row);
    }

    public void RemoveOldInfo()
    {
        // For example, a row last updated 61 seconds ago is removed. The list is copied first so
        // that removing rows does not disturb the enumeration.
        foreach (var row in _infoCollection.Where(x => DateTime.Now - x.LastUpdate > TimeSpan.FromSeconds(60))
                     .ToList())
            _infoCollection.Remove(row);
    }


    public class LoopChoice
    {
        public string? LoopId { get; set; }

        /// <summary>
        /// Shows "All" when LoopId is null or empty.
        /// </summary>
        public string DisplayName => !string.IsNullOrEmpty(LoopId) ? LoopId : "All";
    }

    /// <summary>
    /// Each setter raises a change notification, and the view's live sorting and filtering react to
    /// it.
    /// </summary>
    public class TransponderInfoRow : BindableBase
    {
        private int? _cnr;
        private string _competitorName;
        private int? _hits;
        private bool _isActiveRace;
        private DateTime _lastUpdate;
        private TransponderLoop _loop;
        private decimal _rawTime;
        private int? _signalStrength;
        private string _transponderCode;
        private string _transponderId;


        public int? Hits
        {
            get => _hits;
            set => SetProperty(ref _hits, value);
        }

        public int? SignalStrength
        {
            get => _signalStrength;
            set => SetProperty(ref _signalStrength, value);
        }

        public TransponderLoop Loop
        {
            get => _loop;
            set => SetProperty(ref _loop, value);
        }

        public string TransponderId
        {
            get => _transponderId;
            set => SetProperty(ref _transponderId, value);
        }

        public string TransponderCode
        {
            get => _transponderCode;
            set => SetProperty(ref _transponderCode, value);
        }

        public decimal RawTime
        {
            get => _rawTime;
            set => SetProperty(ref _rawTime, value);
        }

        public int? Cnr
        {
            get => _cnr;
            set => SetProperty(ref _cnr, value);
        }

        public string CompetitorName
        {
            get => _competitorName;
            set => SetProperty(ref _competitorName, value);
        }


        public DateTime LastUpdate
        {
            get => _lastUpdate;
            set => SetProperty(ref _lastUpdate, value);
        }

        public bool ActiveRace
        {
            get => _isActiveRace;
            set => SetProperty(ref _isActiveRace, value);
        }
    }
}
