/*
 * Drives a lap-count scoreboard from clock messages. Running-time messages from the application
 * clock create, update and remove LapBoardRow entries, and set the grid shape and font size that
 * the view binds to. For elimination races it also keeps a race snapshot, either pushed by the
 * clock or read through the snapshot reader, and derives from it the recently eliminated skaters.
 * A change of clock, competition or event in the app context reloads the competition and resets
 * all rows and elimination state. Work arriving off the UI thread is re-posted to the captured
 * dispatcher, and two counters drop callbacks and reads that a later change has superseded.
 */
using Prism.Events;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.Port.Abstract;
using FenraTor.Port.Concrete.Protocols.Scg;
using FenraTor.Scoreboard.Interfaces;
using FenraTor.Scoreboard.Resources.I18N;

using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data.Entity;
using System.Linq;
using System.Resources;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace FenraTor.Scoreboard.ViewModels.Scoreboard
{
    public class LapBoardViewModel : ViewModel, IDisposable
    {
        /// <summary>
        /// Clock this view model is subscribed to. It is replaced when the context's
        /// ApplicationClock changes, and each handler compares it with the event sender so events
        /// from a previous clock are ignored.
        /// </summary>
        private IApplicationClock? _appClock;
        private readonly IScoreboardAppContext _appContext;
        private readonly ResourceManager _rm = new(typeof(Strings));
        private Competition? _competition;
        private int _currentRaceNumber;
        private Event? _event;
        private int _gridRows = 2;
        private int _gridColumns = 2;
        private bool _disposed;
        public ObservableCollection<LapBoardRow> Rows { get; set; } = [];
        /// <summary>
        /// Dispatcher of the constructing thread; every change to rows and bound properties is
        /// marshalled onto it.
        /// </summary>
        private readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;
        /// <summary>
        /// Always assigned by InitializePresentation during construction, so it is non-null
        /// afterwards.
        /// </summary>
        private IRaceSnapshotReader _snapshotReader = null!;
        private CancellationTokenSource? _refreshCancellation;
        /// <summary>
        /// Bumped by every InvalidateRefresh; a RefreshAsync read applies its result only if this
        /// still equals the value it captured.
        /// </summary>
        private long _generation;
        /// <summary>
        /// Bumped on each relevant context change; callbacks queued from other threads carry the
        /// value they saw and are dropped if it moved.
        /// </summary>
        private long _sessionGeneration;
        /// <summary>
        /// Last mass-start status seen. It tells a repeated Start from a new one, and while it is
        /// Start without restart re-anchoring, snapshots and refreshes are suppressed.
        /// </summary>
        private ScgRunningTimeStatus? _lastRunningStatus;
        private RaceSnapshotMessage? _eliminationSnapshot;
        /// <summary>
        /// Lap whose eliminations are shown; it moves only forward, except when re-anchored after a
        /// restart.
        /// </summary>
        private int _currentEliminationLap;
        /// <summary>
        /// Set by a restart re-anchor; while set, snapshots no longer raise the current lap, so the
        /// clock's lap numbers drive it.
        /// </summary>
        private bool _followRestartProgress;
        private EliminatedLapBoardSkater[] _eliminatedSkaters = Array.Empty<EliminatedLapBoardSkater>();

        public LapBoardViewModel(
            IScoreboardAppContext appContext,
            IRaceSnapshotReader? snapshotReader = null)
        {
            _appContext = appContext;
            _appClock = appContext.ApplicationClock;
            if (_appClock is not null)
            {
                _appClock.OnReceiveRunningTime += OnReceiveRunningTime;
            }

            if (_appContext.SelectedEvent is not null)
            {
                // The context is disposed straight after the lookup; _event is used afterwards
                // only for null checks and its EventId.
                using var dbContext = appContext.GetDbContext();
                _event = dbContext.Set<Event>().Find(_appContext.SelectedEvent.EventId);
            }
            InitializePresentation(snapshotReader);
        }

        public int GridRows
        {
            get => _gridRows;
            set
            {
                if (value == _gridRows)
                {
                    return;
                }

                _gridRows = value;
                RaisePropertyChanged();
                // LapFontSize also reacts to GridRows; notify downstream bindings.
                RaisePropertyChanged(nameof(LapFontSize));
            }
        }

        public int GridColumns
        {
            get => _gridColumns;
            set
            {
                if (value == _gridColumns)
                {
                    return;
                }

                _gridColumns = value;
                RaisePropertyChanged();
                RaisePropertyChanged(nameof(LapFontSize));
            }
        }

        public double LapFontSize
        {
            get
            {
                // Example: 1 column and 1 row gives min(floor(1000/1), 900) = 900; 2 columns and 2
                // rows gives min(500, 600) = 500.
                var size = GridColumns < 2 ? 900 : 600;

                return Math.Min(Math.Floor(1000.0 / GridRows), size);
            }
        }

        public Competition? Competition
        {
            get => _competition;
            set
            {
                // The dependent title and race-type properties are notified only when the
                // competition actually changes.
                SetProperty(ref _competition, value, () => {
                    RaisePropertyChanged(nameof(CompetitionTitle));
                    RaisePropertyChanged(nameof(IsMassStart));
                    RaisePropertyChanged(nameof(IsElimination));
                });
            }
        }

        public int CurrentRaceNumber
        {
            get => _currentRaceNumber;
            set => SetProperty(ref _currentRaceNumber, value);
        }

        public string? CompetitionTitle => Competition?.Name.ToUpper();

        /// <summary>
        /// Safe to call twice. Clearing rows also cancels any pending snapshot read. Callbacks
        /// already queued on the dispatcher see _disposed and do nothing.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            ClearRows();
            _appContext.PropertyChanged -= OnContextChanged;

            if (_appClock is not null)
            {
                _appClock.OnReceiveRunningTime -= OnReceiveRunningTime;
                _appClock.OnReceivedRaceSnapshot -= OnReceivedRaceSnapshot;
            }
        }

        private void ClearRows()
        {
            // Resetting first cancels pending reads and elimination state before the rows are
            // disposed. MassStartRow is then re-notified because the first row is gone.
            ResetPresentation();
            foreach (var row in Rows)
            {
                row.Dispose();
            }

            Rows.Clear();
            RaisePropertyChanged(nameof(MassStartRow));
        }

        private async void OnReceiveRunningTime(object? sender, ScgRunningTimeEventArgs e)
        {
            if (_disposed)
            {
                return;
            }

            // Off the UI thread the call is re-posted with the current session number; if the
            // context changed meanwhile, the message belonged to the old setup and is dropped.
            if (!_dispatcher.CheckAccess())
            {
                var session = _sessionGeneration;
                _dispatcher.BeginInvoke(() =>
                {
                    if (!_disposed && session == _sessionGeneration)
                    {
                        OnReceiveRunningTime(sender, e);
                    }
                });
                return;
            }

            // _disposed is checked again because the dispatcher can run this after Dispose.
            if (_disposed || _event is null || sender != _appClock)
            {
                return;
            }

            try
            {
                var message = e.RunningTimeMessage;
                if (message.CompetitionId != Competition?.CompetitionId)
                {
                    // A message for another competition reloads it; a Start message skips the
                    // snapshot recovery read.
                    ChangeCompetition(message.CompetitionId, message.Status != ScgRunningTimeStatus.Start);
                }
                // With no competition found or no distance, the message is ignored entirely.
                if (Competition?.Distance is null)
                {
                    return;
                }

                CurrentRaceNumber = message.StartNumber;
                var isMassStart = IsMassStart;
                var started = message.Status == ScgRunningTimeStatus.Start;
                var lap = (int)message.CurrentLap;

                // A Start at lap 0 or 1 on a mass start resets the board. After ClearRows there is
                // no row, so a fresh one is created from this message further down.
                if (isMassStart && started && lap <= 1)
                {
                    // A repeated start message keeps a row that has not recorded a lap yet.
                    if (_lastRunningStatus != ScgRunningTimeStatus.Start
                        || MassStartRow?.LapNumber > 0m)
                    {
                        ClearRows();
                    }
                }

                if (isMassStart)
                {
                    _lastRunningStatus = message.Status;
                }

                if (IsElimination)
                {
                    // A Start above lap 1 is a restart. Progress re-anchors to the previous lap
                    // unless already following at exactly that lap, so repeats do not refresh
                    // again. Example: Start at lap 5 while following at 4 does nothing; at lap 3
                    // it re-anchors to 4.
                    if (started && lap > 1)
                    {
                        if (!_followRestartProgress || _currentEliminationLap != lap - 1)
                        {
                            // SkateCity sends a new lap-1 timing state for a restart.
                            ReanchorEliminationProgress(lap - 1);
                        }
                    }
                    else if (!started)
                    {
                        AdvanceEliminationLap(lap);
                    }
                }

                // For pair races, rows whose Cnr is not listed as active are disposed and removed;
                // a null list removes every row.
                var activeRaces = message.ActiveCompetitors ?? Array.Empty<int>();
                if (!isMassStart)
                {
                    foreach (var removed in Rows
                        .Where(x => !activeRaces.Contains(x.Cnr))
                        .ToList())
                    {
                        removed.Dispose();
                        Rows.Remove(removed);
                    }
                }

                // Integer division, so two armband values differing only in the lowest bit share a
                // pair value: 6 and 7 both give 3.
                var pair = message.Armband / 2;
                // A mass start always updates its single first row, whatever the message's
                // numbers.
                var existing = isMassStart
                    ? Rows.FirstOrDefault()
                    : Rows.FirstOrDefault(x => x.StartNumber == pair && x.Cnr == message.Cnr);

                if (existing is null)
                {
                    existing = CreateRow(message);
                    Rows.Add(existing);
                    RaisePropertyChanged(nameof(MassStartRow));
                }
                // The row update is started before the grid properties change and awaited only
                // afterwards, so the layout updates without waiting for it.
                var update = existing.UpdateLapBoardRow(message, Competition.Distance);
                GridColumns = isMassStart ? 1 : 2;

                // Mass starts use a 1×1 grid. Pair races use two columns, and two rows only when
                // some row has a green or blue armband.
                GridRows = isMassStart || !Rows.Any(r => r.Armband is Armbands.Green or Armbands.Blue)
                    ? 1
                    : 2;
                await update;
            }
            catch (Exception ex)
            {
                // The handler is async void, so nothing above it can observe exceptions; they are
                // logged here instead.
                FenraTorEventSource.Log.Error($"Scoreboard lap board update failed: {ex}");
            }
        }

        /// <summary>
        /// Laps come from the elimination configuration's total when present, else from the
        /// distance. Elimination boundaries are each round's elimination lap plus the final lap,
        /// de-duplicated in order. Example: rounds at 4, 6 and 10 with 10 laps give [4, 6, 10].
        /// Other races get null.
        /// </summary>
        private LapBoardRow CreateRow(RunningTimeMessage message)
        {
            // Competition and its distance are non-null here: callers create rows only after the
            // distance check or once IsMassStart is true.
            var elimination = IsElimination ? Competition!.EliminationConfiguration : null;
            var laps = elimination?.TotalLaps ?? Competition!.Distance!.Laps;
            var boundaries = IsElimination
                ? (elimination?.Rounds.Select(r => r.EliminationLap) ?? Enumerable.Empty<int>())
                    .Append(laps)
                    .Distinct()
                    .ToArray()
                : null;
            return new LapBoardRow(message, Competition!.Distance!, laps, boundaries, Task.Delay);
        }

        /// <summary>
        /// At least two rows are reserved even when fewer skaters have been eliminated.
        /// </summary>
        public int EliminationRowCount => Math.Max(2, EliminatedSkaters.Length);

        public bool IsMassStart => Competition?.Distance?.DistanceType is DistanceType.MassStart;

        public bool IsElimination => Competition?.Distance?.DistanceId == "MS_ELIM";

        public LapBoardRow? MassStartRow => IsMassStart ? Rows.FirstOrDefault() : null;

        public EliminatedLapBoardSkater[] EliminatedSkaters
        {
            get => _eliminatedSkaters;
            private set
            {
                if (SetProperty(ref _eliminatedSkaters, value))
                {
                    RaisePropertyChanged(nameof(EliminationRowCount));
                }
            }
        }

        private void InitializePresentation(IRaceSnapshotReader? reader)
        {
            // Without a supplied reader, a default one is built on the app context.
            _snapshotReader = reader ?? new FenraTor.Infrastructure.Services.RaceSnapshots.RaceSnapshotReader(_appContext);
            _appContext.PropertyChanged += OnContextChanged;
            if (_appClock is not null)
            {
                _appClock.OnReceivedRaceSnapshot += OnReceivedRaceSnapshot;
            }
            // Load the initially selected competition and recover its snapshot.
            ChangeCompetition(_appContext.SelectedCompetition?.CompetitionId, recover: true);
        }

        private void OnContextChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (!_dispatcher.CheckAccess())
            {
                // The context change itself is re-posted unconditionally; only clock callbacks
                // carry a session check.
                _dispatcher.BeginInvoke(() => OnContextChanged(sender, e));
                return;
            }

            if (_disposed || e.PropertyName is not (nameof(IScoreboardAppContext.ApplicationClock)
                or nameof(IScoreboardAppContext.SelectedCompetition) or nameof(IScoreboardAppContext.SelectedEvent)))
            {
                return;
            }

            // Bumping the session drops any clock callbacks queued before this change.
            _sessionGeneration++;
            if (e.PropertyName == nameof(IScoreboardAppContext.ApplicationClock))
            {
                // The old clock is unsubscribed before the new one is wired, so only one clock
                // feeds this view model.
                if (_appClock is not null)
                {
                    _appClock.OnReceiveRunningTime -= OnReceiveRunningTime;
                    _appClock.OnReceivedRaceSnapshot -= OnReceivedRaceSnapshot;
                }

                _appClock = _appContext.ApplicationClock;
                if (_appClock is not null)
                {
                    _appClock.OnReceiveRunningTime += OnReceiveRunningTime;
                    _appClock.OnReceivedRaceSnapshot += OnReceivedRaceSnapshot;
                }
                ChangeCompetition(_appContext.SelectedCompetition?.CompetitionId, recover: true);
            }
            else if (e.PropertyName is nameof(IScoreboardAppContext.SelectedCompetition)
                or nameof(IScoreboardAppContext.SelectedEvent))
            {
                // The event comes straight from the context here, while the constructor re-reads
                // it from the database.
                _event = _appContext.SelectedEvent;
                ChangeCompetition(_appContext.SelectedCompetition?.CompetitionId, recover: true);
            }
        }

        private void ChangeCompetition(int? competitionId, bool recover = true)
        {
            // Clearing always happens first, so reloading the same competition still resets rows
            // and elimination state.
            ClearRows();
            using (var dbContext = _appContext.GetDbContext())
            {
                // Elimination rounds are eagerly loaded so CreateRow can read them after the
                // context is disposed. The result is null when there is no event, no id or no
                // match.
                Competition = _event is null || competitionId is null
                    ? null
                    : dbContext.Set<Competition>()
                        .Include(c => c.EliminationConfiguration.Rounds)
                        .FirstOrDefault(c => c.EventId == _event.EventId && c.CompetitionId == competitionId.Value);
            }

            if (IsMassStart)
            {
                // A mass start gets a row built from an otherwise empty Start message, so
                // MassStartRow exists before timing arrives.
                Rows.Add(CreateRow(new RunningTimeMessage { Status = ScgRunningTimeStatus.Start }));
                RaisePropertyChanged(nameof(MassStartRow));
            }

            if (recover && IsElimination)
            {
                // Fire-and-forget; RefreshAsync catches and logs its own errors.
                _ = RefreshAsync();
            }
        }

        private void InvalidateRefresh()
        {
            // The generation bump makes an in-flight read discard its result even if it completes;
            // cancelling stops it early where the read honours the token.
            _generation++;
            _refreshCancellation?.Cancel();
            _refreshCancellation?.Dispose();
            _refreshCancellation = null;
        }

        private void ResetPresentation()
        {
            InvalidateRefresh();
            _lastRunningStatus = null;
            _eliminationSnapshot = null;
            _currentEliminationLap = 0;
            _followRestartProgress = false;
            EliminatedSkaters = Array.Empty<EliminatedLapBoardSkater>();
        }

        private void OnReceivedRaceSnapshot(object? sender, ScgRaceSnapshotEventArgs e)
        {
            if (_disposed)
            {
                return;
            }

            if (!_dispatcher.CheckAccess())
            {
                var session = _sessionGeneration;
                _dispatcher.BeginInvoke(() =>
                {
                    if (!_disposed && session == _sessionGeneration)
                    {
                        OnReceivedRaceSnapshot(sender, e);
                    }
                });
                return;
            }

            // Pushed snapshots are ignored for non-elimination races and other competitions. After
            // a Start they are also ignored until a restart re-anchor.
            if (_disposed || sender != _appClock
                || !IsElimination || e.Message?.CompetitionId != Competition?.CompetitionId
                || (_lastRunningStatus == ScgRunningTimeStatus.Start && !_followRestartProgress))
            {
                return;
            }

            // A pushed snapshot supersedes any pending read, so an older read result cannot
            // overwrite it.
            InvalidateRefresh();
            ApplySnapshot(e.Message);
        }

        /// <summary>
        /// Reloads the elimination race snapshot for the current competition.
        /// </summary>
        public async Task RefreshAsync()
        {
            if (!_dispatcher.CheckAccess())
            {
                // InvokeAsync yields a dispatcher operation whose result is the inner refresh
                // task; the double await waits for that refresh to finish.
                await await _dispatcher.InvokeAsync(RefreshAsync).Task;
                return;
            }

            if (_disposed || !IsElimination
                || (_lastRunningStatus == ScgRunningTimeStatus.Start && !_followRestartProgress))
            {
                return;
            }

            // The generation and competition id are captured, and the read runs on the thread
            // pool. Its result is applied on the dispatcher only if no newer read, snapshot or
            // reset happened and the competition is unchanged.
            InvalidateRefresh();
            var generation = _generation;
            var competitionId = Competition!.CompetitionId;
            var cancellation = new CancellationTokenSource();
            _refreshCancellation = cancellation;
            var token = cancellation.Token;
            try
            {
                var snapshot = await Task.Run(() => _snapshotReader.ReadAsync(competitionId, token), token);
                await _dispatcher.InvokeAsync(() =>
                {
                    if (!_disposed && generation == _generation
                        && competitionId == Competition?.CompetitionId)
                    {
                        ApplySnapshot(snapshot);
                    }
                });
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // A newer event or display update already superseded this recovery read.
            }
            catch (Exception ex)
            {
                // Failures from superseded reads are not logged.
                if (!_disposed && generation == _generation)
                {
                    FenraTorEventSource.Log.Error($"Scoreboard lap board snapshot recovery failed: {ex}");
                }
            }
        }

        private void ApplySnapshot(RaceSnapshotMessage? snapshot)
        {
            // Only ELIMINATION snapshots with a payload for the current competition are used.
            if (snapshot?.Kind != "ELIMINATION" || snapshot.Payload is null
                || snapshot.CompetitionId != Competition?.CompetitionId)
            {
                return;
            }

            _eliminationSnapshot = snapshot;
            if (!_followRestartProgress)
            {
                // The lap takes the maximum, so a snapshot never moves progress back. Example: at
                // lap 5, a snapshot at lap 4 leaves 5. After a restart re-anchor, snapshots only
                // supply rounds.
                _currentEliminationLap = Math.Max(_currentEliminationLap, snapshot.Payload.CurrentLap);
            }
            UpdateEliminatedSkaters();
        }

        private void ReanchorEliminationProgress(int lap)
        {
            // Setting this first lets the following RefreshAsync pass its guard against a
            // preceding Start. The display is updated from the existing snapshot before the read
            // returns.
            _followRestartProgress = true;
            _currentEliminationLap = lap;
            UpdateEliminatedSkaters();
            _ = RefreshAsync();
        }

        private void AdvanceEliminationLap(int lap)
        {
            // Example: at lap 6, a message for lap 5 or 6 changes nothing.
            if (lap <= _currentEliminationLap)
            {
                return;
            }

            // Late clock echoes must not drag displayed elimination progress backwards.
            _currentEliminationLap = lap;
            UpdateEliminatedSkaters();
        }

        private void UpdateEliminatedSkaters()
        {
            // Without a snapshot, the displayed list is left unchanged.
            var payload = _eliminationSnapshot?.Payload;
            if (payload is null)
            {
                return;
            }

            var participants = payload.Participants ?? Array.Empty<RaceSnapshotParticipant>();
            // A round shows while the current lap is within three laps of it: a round at lap 4 is
            // shown at laps 4–6 and gone at lap 7. Newest rounds come first, skaters within a
            // round follow participant order, and a Cnr eliminated in several rounds appears once,
            // from the newest. Eliminated Cnrs missing from the participants are not shown.
            EliminatedSkaters = (payload.CompletedRounds ?? Array.Empty<RaceSnapshotRound>())
                .Where(r => r.Lap <= _currentEliminationLap && _currentEliminationLap < r.Lap + 3)
                .OrderByDescending(r => r.Lap).ThenByDescending(r => r.Sequence)
                .SelectMany(r => participants.Where(p => (r.EliminatedCnrs ?? Array.Empty<int>()).Contains(p.Cnr)).OrderBy(p => p.Order))
                .DistinctBy(p => p.Cnr)
                .Select(p => new EliminatedLapBoardSkater(p))
                .ToArray();
        }
    }
}
