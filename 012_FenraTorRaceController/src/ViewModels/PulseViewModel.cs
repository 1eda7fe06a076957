/*
 * Keeps a WPF list of timing pulses for the selected competition and clock by combining pages of
 * stored history with pulses reported live by the race controller. History pages are appended at
 * the end as the user asks for older data, while live pulses are inserted at the top. Live pulses
 * that have no database id yet are held as pending rows until their Persisted event gives them an
 * id, which moves them into the id-keyed map. A change of timing device cancels any in-flight
 * load, clears every row and restarts paging from the start. Event callbacks are marshalled onto
 * the UI dispatcher before they touch the collections.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using AutoMapper;
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.Infrastructure.Annotations;
using FenraTor.RaceController.Interfaces;
using FenraTor.RaceController.Models;
using FenraTor.RaceController.PulseRouters;
using FenraTor.RaceController.Support;

namespace FenraTor.RaceController.ViewModels
{
    public class PulseViewModel : ViewModel, IDisposable
    {
        private readonly ObservableCollection<PulseRowViewModel> _pulses = new();
        /// <summary>
        /// Rows keyed by database PulseId, used to skip duplicates between history pages and live
        /// pulses.
        /// </summary>
        private readonly Dictionary<int, PulseRowViewModel> _storedRows = new();
        /// <summary>
        /// Live pulses not yet saved (PulseId not positive), keyed by the pulse object itself until
        /// Persisted fires.
        /// </summary>
        private readonly Dictionary<RawPulse, PulseRowViewModel> _pendingRows = new();
        private readonly IFenraTorContext _appContext;
        private readonly IMapper _mapper;
        private readonly IRaceController _raceController;
        private readonly IPulseHistoryLoader _historyLoader;
        private readonly int? _competitionId;
        private int _clockId;
        /// <summary>
        /// Replaced on every clock change, so a load can tell by reference whether its results are
        /// still wanted.
        /// </summary>
        private CancellationTokenSource _cancellation = new();
        /// <summary>
        /// Paging position for the next older page; null means start from the newest.
        /// </summary>
        private PulseHistoryCursor? _cursor;
        private bool _initialized;
        private bool _disposed;
        private bool _isLoading;
        private bool _hasMore = true;
        private bool _hasLoadError;

        public PulseViewModel(
            [NotNull] IRaceController raceController,
            [NotNull] IFenraTorContext appContext,
            [NotNull] IMapper mapper,
            [NotNull] IPulseHistoryLoader historyLoader)
        {
            _raceController = raceController ?? throw new ArgumentNullException(nameof(raceController));
            _appContext = appContext ?? throw new ArgumentNullException(nameof(appContext));
            _mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
            _historyLoader = historyLoader ?? throw new ArgumentNullException(nameof(historyLoader));
            _competitionId = appContext.SelectedCompetition?.CompetitionId;
            _clockId = appContext.TimingDevice?.ClockId ?? 0;
            Pulses = CollectionViewSource.GetDefaultView(_pulses);
            _raceController.PulseProcessed += RaceControllerOnPulseProcessed;
            _appContext.PropertyChanged += AppContextOnPropertyChanged;
        }

        public bool IsMassStart
        {
            get
            {
                var competition = _appContext.SelectedCompetition;

                return competition is not null && competition.Distance?.DistanceType == DistanceType.MassStart;
            }
        }

        public ICollectionView Pulses { get; }

        public bool IsLoading
        {
            get => _isLoading;
            private set => SetProperty(ref _isLoading, value);
        }

        public bool HasLoadError
        {
            get => _hasLoadError;
            private set => SetProperty(ref _hasLoadError, value);
        }

        /// <summary>
        /// Only the first call loads a page; later calls return at once, so the view can call this
        /// on each load.
        /// </summary>
        public Task InitializeAsync()
        {
            if (_initialized)
            {
                return Task.CompletedTask;
            }

            _initialized = true;

            return LoadOlderAsync();
        }

        public async Task LoadOlderAsync()
        {
            // Skips when a page is already loading, the history is exhausted, or no competition
            // was selected at construction.
            if (_disposed || IsLoading || !_hasMore || _competitionId is null)
            {
                return;
            }

            IsLoading = true;
            HasLoadError = false;

            // Captures the current token source so the checks after the await compare against the
            // one this load started with.
            var cancellation = _cancellation;

            try
            {
                var page = await _historyLoader.LoadAsync(_competitionId.Value, _clockId, _cursor, cancellation.Token);

                // A clock change during the await swaps _cancellation, so this stale page for the
                // old clock is dropped.
                if (_disposed || !ReferenceEquals(cancellation, _cancellation))
                {
                    return;
                }

                foreach (var row in page.Rows)
                {
                    // A pulse already added live keeps its live row, so the history row with the
                    // same id is ignored.
                    if (!_storedRows.ContainsKey(row.PulseId))
                    {
                        _storedRows.Add(row.PulseId, row);
                        _pulses.Add(row);
                    }
                }

                // A page with no cursor keeps the previous one, so the next request does not
                // restart from the newest.
                _cursor = page.Cursor ?? _cursor;
                _hasMore = page.HasMore;
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
            }
            catch (Exception e)
            {
                if (_disposed || !ReferenceEquals(cancellation, _cancellation))
                {
                    return;
                }

                HasLoadError = true;
                FenraTorEventSource.Log.Error($"Could not load pulse history: {e}");
            }
            finally
            {
                // A stale load leaves IsLoading alone, because ChangeClock already reset it and
                // may have begun a new load.
                if (ReferenceEquals(cancellation, _cancellation))
                {
                    IsLoading = false;
                }
            }
        }

        private void AppContextOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(IFenraTorContext.TimingDevice))
            {
                OnViewThread(ChangeClock);
            }
        }

        /// <summary>
        /// Cancels the current load and starts over with the new clock; a device with no clock maps
        /// to id 0, and an unchanged id does nothing.
        /// </summary>
        private void ChangeClock()
        {
            var clockId = _appContext.TimingDevice?.ClockId ?? 0;

            if (_disposed || clockId == _clockId)
            {
                return;
            }

            _cancellation.Cancel();
            _cancellation.Dispose();
            _cancellation = new CancellationTokenSource();
            _clockId = clockId;
            _cursor = null;
            _hasMore = true;
            IsLoading = false;
            HasLoadError = false;

            ClearRows();

            // Reloads only if the view had already initialised, otherwise InitializeAsync will do
            // the first load.
            if (_initialized)
            {
                _ = LoadOlderAsync();
            }
        }

        /// <summary>
        /// Detaches from pending pulses first so their later Persisted events do not reach this
        /// instance.
        /// </summary>
        private void ClearRows()
        {
            foreach (var pendingPulse in _pendingRows.Keys)
            {
                pendingPulse.Persisted -= PulseOnPersisted;
            }

            _pendingRows.Clear();
            _storedRows.Clear();
            _pulses.Clear();
        }

        /// <summary>
        /// A mass start uses the single start number 1; other distances take the controller's
        /// current start numbers.
        /// </summary>
        public int[] GetActiveStartNumbers()
        {
            if (IsMassStart)
            {
                return [1];
            }

            return _raceController.Races.CurrentStartNumbers;
        }

        private void RaceControllerOnPulseProcessed(object? sender, ProcessedPulseEventArgs e)
        {
            OnViewThread(() => AddProcessedPulse(e.Pulse));
        }

        /// <summary>
        /// Ignores pulses from another competition or clock, distance-finish pulses, and pulses
        /// already shown.
        /// </summary>
        private void AddProcessedPulse(RawPulse pulse)
        {
            if (_disposed || pulse.CompetitionId != _competitionId || pulse.ClockId != _clockId ||
                pulse.Type == PulseTypes.DistanceFinish || _pendingRows.ContainsKey(pulse))
            {
                return;
            }

            if (pulse.PulseId > 0 && _storedRows.ContainsKey(pulse.PulseId))
            {
                return;
            }

            var row = _mapper.Map<PulseRowViewModel>(pulse);
            row.PulseId = pulse.PulseId;

            // Saved pulses are keyed by id at once; unsaved ones wait in the pending map for
            // Persisted.
            if (pulse.PulseId > 0)
            {
                _storedRows.Add(pulse.PulseId, row);
            }
            else
            {
                _pendingRows.Add(pulse, row);
                pulse.Persisted += PulseOnPersisted;

                // If the id was set between the first check and the subscription, Persisted may
                // already have fired, so the row is reconciled here.
                if (pulse.PulseId > 0)
                {
                    ReconcilePersistedPulse(pulse);
                }
            }

            _pulses.Insert(0, row);
        }

        private void PulseOnPersisted(object? sender, EventArgs e)
        {
            OnViewThread(() => ReconcilePersistedPulse((RawPulse)sender!));
        }

        /// <summary>
        /// Moves a pending row into the id map once its pulse has an id. If history already added a
        /// row with that id, that row leaves the list and the live row takes its place.
        /// </summary>
        private void ReconcilePersistedPulse(RawPulse pulse)
        {
            if (_disposed || !_pendingRows.TryGetValue(pulse, out var row))
            {
                return;
            }

            pulse.Persisted -= PulseOnPersisted;
            _pendingRows.Remove(pulse);
            row.PulseId = pulse.PulseId;

            if (_storedRows.TryGetValue(pulse.PulseId, out var existingRow))
            {
                _pulses.Remove(existingRow);
            }

            _storedRows[pulse.PulseId] = row;
        }

        /// <summary>
        /// Off the UI thread the action is queued on the dispatcher and runs later; with no
        /// application or already on the UI thread it runs at once.
        /// </summary>
        private static void OnViewThread(Action action)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is not null && !dispatcher.CheckAccess())
            {
                dispatcher.BeginInvoke(action);
                return;
            }

            action();
        }

        /// <summary>
        /// Sets the race number on the row, then hands the controller a fresh RawPulse copied from
        /// the row's fields; the flag is true only when there are more than two races.
        /// </summary>
        public void AssignCurrentStartPulse(PulseRowViewModel pulse, int snr)
        {
            pulse.RaceNumber = snr;

            _raceController.AssignStartPulse(new RawPulse
            {
                CompetitionId = pulse.CompetitionId,
                Container = pulse.Container,
                RawTime = pulse.RawTime,
                Type = pulse.Type,
                ClockId = pulse.ClockId,
                RaceNumber = pulse.RaceNumber,
                CompetitorId = pulse.CompetitorId,
                RawData = pulse.RawData,
            }, _raceController.Races.Count > 2);
        }

        /// <summary>
        /// Unsubscribes and cancels any load; dispatcher callbacks already queued return early
        /// because _disposed is set.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _raceController.PulseProcessed -= RaceControllerOnPulseProcessed;
            _appContext.PropertyChanged -= AppContextOnPropertyChanged;
            _cancellation.Cancel();
            _cancellation.Dispose();
            ClearRows();
        }
    }
}
