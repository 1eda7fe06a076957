/*
 * Shows a race's clock results in a live-sorted list and passes transponder readings to the
 * matching rows. The constructor sets it all up. It listens to the race controller for
 * restart-preparation changes and sorts the shared results collection by status and time as rows
 * change. When the race uses a transponder router, it also groups arrivals into two-second batches
 * on the UI context. Each batch or heartbeat tick goes to ProcessTransponder. Dispose detaches the
 * handler and the Rx subscription.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading;
using System.Windows.Data;
using Prism.Commands;
using Prism.Common;
using Prism.Services.Dialogs;
using FenraTor.RaceController.Controllers.Models;
using FenraTor.Infrastructure;
using FenraTor.RaceController.Interfaces;
using FenraTor.RaceController.PulseRouters;

namespace FenraTor.RaceController.ViewModels
{
    public class ClockResultListViewModel : ViewModel, IDisposable
    {
        private readonly IDialogService _dialogService;
        private readonly IRaceController _raceController;
        private readonly IDisposable _transponderRx;
        private ClockResultViewModel _selectedResult;

        /// <summary>
        /// True only when the race controller also implements IClockRaceRestartController and
        /// reports IsPreparing; any other controller yields false.
        /// </summary>
        public bool IsPreparingRestart => (_raceController as IClockRaceRestartController)?.IsPreparing == true;

        public ClockResultListViewModel(IClockResultsController clockResultsController, IRaceController raceController,
            IDialogService dialogService)
        {
            {
                _dialogService = dialogService;
                _raceController = raceController;
                raceController.PropertyChanged += RaceControllerOnPropertyChanged;
                FootnoteCommand = new DelegateCommand(OpenFootnoteMenu, () => { return _selectedResult != null; });

                ClockResults = clockResultsController.Results;

                // The default view is shared by every binding to this collection, so the sort set
                // here applies wherever the list is shown. Live sorting re-sorts a row when its
                // Status or Time changes, not only when it is inserted.
                ListCollectionView lcv = (ListCollectionView)System.Windows.Data.CollectionViewSource.GetDefaultView(ClockResults);
                lcv.CustomSort = new ResultWrapperComparer();
                lcv.LiveSortingProperties.Add("Status");
                lcv.LiveSortingProperties.Add("Time");
                lcv.IsLiveSorting = true;

                if (raceController.PulseRouter is TransponderPulseRouter router)
                {
                    var transponderEvents = Observable
                        .FromEventPattern<TransponderInfo>(
                            handler => router.OnTransponderArrived += handler,
                            handler => router.OnTransponderArrived -= handler)
                        .Select(x => x.EventArgs);

                    // When the constructor runs on a thread without a context, this falls back to
                    // a plain SynchronizationContext, which posts to the thread pool.
                    var uiScheduler = new SynchronizationContextScheduler(
                        SynchronizationContext.Current ?? new SynchronizationContext());
                    // Arrivals are collected into two-second windows and each window becomes one
                    // array, so rows are updated in batches rather than once per pulse.
                    var transponderEventsStream = transponderEvents
                        .ObserveOn(uiScheduler)
                        .SubscribeOn(Scheduler.Default)
                        .Buffer(TimeSpan.FromSeconds(2))
                        .Select(x => x.ToArray());

                    // Emits an empty array every two seconds; it reaches ProcessTransponder as a
                    // batch with no readings and only runs the null pass over the rows.
                    var heartbeat = Observable.Interval(TimeSpan.FromSeconds(2))
                        .Select(x => Array.Empty<TransponderInfo>());

                    var merged = Observable.Merge(transponderEventsStream, heartbeat);
                    // Delivered on the UI context because ProcessTransponder touches the bound
                    // collection. _transponderRx stays null for other routers, which Dispose
                    // allows for.
                    _transponderRx = merged.ObserveOn(uiScheduler).Subscribe(ProcessTransponder);
                }
            }
        }

        private void RaceControllerOnPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            // An empty or null property name means every property changed, so it is treated like a
            // change of IsPreparing.
            if (string.IsNullOrEmpty(args.PropertyName) || args.PropertyName == nameof(IClockRaceRestartController.IsPreparing))
            {
                RaisePropertyChanged(nameof(IsPreparingRestart));
            }
        }

        private void OpenFootnoteMenu()
        {
            _dialogService.ShowDialog("FootnoteDialogView", new DialogParameters
            {
                { "resultId", _selectedResult?.ResultId ?? 0 },
                { "resultType", (int)(_selectedResult?.Distance.DistanceType ?? 0) }
            }, r =>
            {
                if (r.Result == ButtonResult.OK)
                {
                    var hasNotes = r.Parameters.GetValue<bool>("hasNotes");
                    _selectedResult.HasNotes = hasNotes;
                }
            });
        }

        public ObservableCollection<ClockResultViewModel> ClockResults { get; }

        public bool IsEliminationRace => _raceController.Competition?.Distance?.DistanceId == "MS_ELIM";

        /// <summary>
        /// ELM is offered only when DistanceId is MS_ELIM, which gives six choices; any other
        /// distance gives five.
        /// </summary>
        public System.Collections.Generic.IEnumerable<string> StatusChoices =>
            IsEliminationRace
                ? new[] { "ELM", "DNF", "DQ", "DNS", "WDR", "(none)" }
                : new[] { "DNF", "DQ", "DNS", "WDR", "(none)" };

        public ClockResultViewModel? SelectedResult
        {
            get => _selectedResult;
            set => SetProperty(ref _selectedResult, value, () => FootnoteCommand.RaiseCanExecuteChanged());
        }

        public DelegateCommand FootnoteCommand { get; }

        private void ProcessTransponder(TransponderInfo?[] infos)
        {
            if (infos.Length != 0)
            {
                foreach (TransponderInfo info in infos)
                {
                    // Each reading goes to the first row whose CNR equals its Cnr; a reading with
                    // no matching row is dropped.
                    var r = this.ClockResults.FirstOrDefault(x => x.CNR == info.Cnr);
                    r?.HandleTransponderInfo(info);
                }
            }

            // After the readings, every row gets HandleTransponderInfo(null) once per batch or
            // heartbeat, even when the batch was empty.
            foreach (var clockResultViewModel in this.ClockResults)
            {
                clockResultViewModel.HandleTransponderInfo(null);
            }
        }

        public void Dispose()
        {
            _raceController.PropertyChanged -= RaceControllerOnPropertyChanged;
            _transponderRx?.Dispose();
        }
    }
}
