/*
 * Drives the race-control screen by filling the race controller's Races collection with races
 * built from the clock results of one or more consecutive start numbers. It exposes commands to
 * step forward or back, add or drop a start number, set result statuses, falls and manual timing,
 * and reset races. Any change to Races or to the clock results re-evaluates the navigation
 * commands and stores the highest shown start number in the app context, which the constructor
 * uses to reopen that start number. When every shown race finishes and a later start number
 * exists, a one-second timer counts down and then loads the next start number on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using Timer = System.Timers.Timer;
using System.Windows;
using System.Windows.Data;
using Prism.Commands;
using Prism.Services.Dialogs;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.RaceController.Interfaces;
using FenraTor.RaceController.Models;
using System.Collections.Specialized;
using System.Resources;
using FenraTor.Infrastructure.Controls.MessageBox;

namespace FenraTor.RaceController.ViewModels
{
    public class RaceViewModel : ViewModel, IDisposable
    {
        #region Fields

        private readonly IFenraTorContext _appContext;
        private readonly IDialogService _dialogService;
        private readonly IClockResultsController _clockResultsController;
        private readonly IRaceController _raceController;
        private readonly IResultsController _resultsController;
        /// <summary>
        /// Fires once per Start (AutoReset is turned off in the constructor); the
        /// AutoSwitchCountDown setter re-arms it after each tick, so one elapse equals one second
        /// of countdown.
        /// </summary>
        private readonly Timer _autoNextTimer = new Timer(1000);
        private int _autoSwitchCountDown;
        private IRace _selectedRace;
        private bool _isDisposed;
        /// <summary>
        /// Supplies the localized message and title for the reset-all confirmation dialog.
        /// </summary>
        private ResourceManager _rm = new ResourceManager(typeof(Resources.I18N.Strings));

        #endregion

        #region Constructors

        public RaceViewModel(IRaceController raceController, IClockResultsController clockResultsController,
            IResultsController resultsController, IFenraTorContext appContext, IDialogService dialogService)
        {
            _raceController = raceController;
            _clockResultsController = clockResultsController;
            _resultsController = resultsController;
            _appContext = appContext;
            _dialogService = dialogService;

            // Without this the timer would keep firing on its own and could decrement the
            // countdown twice for one restart.
            _autoNextTimer.AutoReset = false;
            _autoNextTimer.Elapsed += AutoNextTimerOnElapsed;

            NextCommand = new DelegateCommand(NextRace, () => HasNextRace);
            PreviousCommand = new DelegateCommand(PreviousRace, () => HasPreviousRace);
            AddRaceCommand = new DelegateCommand(AddRace, () => CanAddRace);
            RemoveRaceCommand = new DelegateCommand(RemoveRace, () => CanRemoveRace);
            DisqualifyCommand = new DelegateCommand(() => SetSelectedRaceStatus(ResultStatus.Disqualified),
                () => HasSelectedRace);
            WithdrawnCommand = new DelegateCommand(() => SetSelectedRaceStatus(ResultStatus.Withdrawn), () => HasSelectedRace);
            DidNotFinishCommand = new DelegateCommand(() => SetSelectedRaceStatus(ResultStatus.DidNotFinish), () => HasSelectedRace);
            DidNotStartCommand = new DelegateCommand(() => SetSelectedRaceStatus(ResultStatus.DidNotStart), () => HasSelectedRace);
            EliminateCommand = new DelegateCommand(() => SetSelectedRaceStatus(ResultStatus.Eliminated), () => HasSelectedRace && ShowEliminate);
            // The clock result is always reset; the stored result is reset too only when this
            // instance is the master clock.
            ResetCommand = new DelegateCommand(async () => await ResetRace(SelectedRace, _appContext.IsMasterClock), () => SelectedRace != null);
            ResetRacesCommand = new DelegateCommand(ResetRaces, () => Races.Count != 0);
            CancelCountDownCommand = new DelegateCommand(() => AutoSwitchCountDown = 0);
            FallCommand = new DelegateCommand(SetFall, () => HasSelectedRace);
            ManualTimingCommand = new DelegateCommand(SetManualTiming, () => HasSelectedRace);
            PauseCommand = new DelegateCommand(PauseRace, () => false);
            // Both collections feed one handler because HasNextRace and HasPreviousRace compare
            // the clock results against the shown start numbers, so a change in either can flip
            // them.
            Races = new ListCollectionView(raceController.Races);
            raceController.Races.CollectionChanged += RacesOnCollectionChanged;
            clockResultsController.Results.CollectionChanged += RacesOnCollectionChanged;

            // Reopens the start number that was shown last, as saved by RacesOnCollectionChanged.
            if (_appContext.LastStartNumber != null)
            {
                GotoStartNumber(_appContext.LastStartNumber.Value);
            }
        }

        #endregion

        #region Properties

        public DelegateCommand NextCommand { get; }

        public DelegateCommand PreviousCommand { get; }

        public DelegateCommand ResetCommand { get; }

        public DelegateCommand DidNotStartCommand { get; }

        public DelegateCommand EliminateCommand { get; }

        public DelegateCommand DidNotFinishCommand { get; }

        public DelegateCommand DisqualifyCommand { get; }

        public DelegateCommand WithdrawnCommand { get; }

        public DelegateCommand PauseCommand { get; }

        public DelegateCommand AddRaceCommand { get; }

        public DelegateCommand RemoveRaceCommand { get; }

        public DelegateCommand ResetRacesCommand { get; }

        public DelegateCommand CancelCountDownCommand { get; }

        public DelegateCommand ManualTimingCommand { get; }

        public DelegateCommand FallCommand { get; }

        public IRace SelectedRace
        {
            get => _selectedRace;
            set
            {
                // Skips notifications and command re-queries when the same race is selected again.
                if (Equals(value, _selectedRace))
                    return;
                _selectedRace = value;
                RaisePropertyChanged();
                RaiseRaceCommands();
            }
        }

        public ListCollectionView Races { get; }

        public bool HasSelectedRace => SelectedRace != null;

        /// <summary>
        /// A null competition or distance makes this false, hiding elimination.
        /// </summary>
        public bool ShowEliminate => _raceController.Competition?.Distance?.DistanceId == "MS_ELIM";

        /// <summary>
        /// Dropping the highest start number is only offered while more than one is shown, so at
        /// least one always stays.
        /// </summary>
        public bool CanRemoveRace => _raceController.Races.CurrentStartNumbers.Length > 1;

        /// <summary>
        /// At most three start numbers are shown together; for example, with 4 and 5 shown and
        /// clock results up to 10, adding loads 6, after which adding is disabled.
        /// </summary>
        public bool CanAddRace => HasNextRace && _raceController.Races.CurrentStartNumbers.Length < 3;

        public bool CanPauseRace
        {
            get
            {
                if (SelectedRace == null)
                    return false;
                return SelectedRace.State == RaceStates.Racing || SelectedRace.State == RaceStates.Pause;
            }
        }

        /// <summary>
        /// True when any clock result lies below the lowest shown start number, not only the one
        /// directly below.
        /// </summary>
        public bool HasPreviousRace => _clockResultsController.Results
            .Any((x) => x.StartNumber < _raceController.Races.LowestStartNumber);

        public bool HasNextRace => _clockResultsController.Results
            .Any((x) => x.StartNumber > _raceController.Races.HighestStartNumber);

        public int AutoSwitchCountDown
        {
            get => _autoSwitchCountDown;
            set
            {
                // After Dispose the timer must not be touched, and a dispatcher callback already
                // queued may still call this setter.
                if (_isDisposed)
                {
                    return;
                }

                // Applied before the equality check, so setting 0 stops the timer even when the
                // countdown is already 0.
                _autoNextTimer.Enabled = value > 0;

                if (!SetProperty(ref _autoSwitchCountDown, value))
                    return;

                RaisePropertyChanged(nameof(AutoSwitchIsCountingDown));

                if (value > 0)
                {
                    _autoNextTimer.Start();
                }
            }
        }

        public bool AutoSwitchIsCountingDown => _autoSwitchCountDown > 0;

        /// <summary>
        /// Team pursuit and relay distances count laps in halves, so one step is 0.5; all others step
        /// by whole laps.
        /// </summary>
        public decimal LapIncrement =>
            _raceController.Competition?.Distance.DistanceType == DistanceType.TeamPursuit ||
            _raceController.Competition?.Distance.DistanceType == DistanceType.TeamRelay ? .5m : 1;
        #endregion

        #region Methods

        /// <summary>
        /// The flag is set before the timer is disposed so that a pending tick's setter call
        /// returns early.
        /// </summary>
        public void Dispose()
        {
            _isDisposed = true;
            _autoNextTimer.Dispose();
        }

        private void SetSelectedRaceStatus(ResultStatus status)
        {
            if (!HasSelectedRace)
                return;

            // The race is told to pause when SetStatus returns a non-null value, otherwise it is
            // told not to.
            var shouldCompete = _clockResultsController.SetStatus(SelectedRace.ClockResultId, status);
            SelectedRace.Pause(shouldCompete != null);
        }

        private void RaiseRaceCommands()
        {
            ResetCommand.RaiseCanExecuteChanged();
            DidNotFinishCommand.RaiseCanExecuteChanged();
            DidNotStartCommand.RaiseCanExecuteChanged();
            DisqualifyCommand.RaiseCanExecuteChanged();
            EliminateCommand.RaiseCanExecuteChanged();
            WithdrawnCommand.RaiseCanExecuteChanged();
            PauseCommand.RaiseCanExecuteChanged();
            ManualTimingCommand.RaiseCanExecuteChanged();
            FallCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Builds an IndividualRace or TeamRace for each clock result with this start number,
        /// ordered by armband, hooks its Finished event, and only then replaces the shown races, so
        /// an unknown distance type throws before anything shown is cleared.
        /// </summary>
        private void GotoStartNumber(int snr)
        {
            var results = _clockResultsController.Results.Where(x => x.StartNumber == snr).ToList();
            var races = new List<IRace>();
            foreach (var r in results.OrderBy(x => x.StartNumber).ThenBy(x => x.Armband))
            {
                IRace race = null;
                switch (_raceController.Competition.Distance.DistanceType)
                {
                    case DistanceType.IndividualDistance:
                        race = new IndividualRace(r, _appContext.LapTimePrecision);
                        break;
                    case DistanceType.TeamPursuit:
                    case DistanceType.TeamRelay:
                    case DistanceType.TeamSprint:
                        race = new TeamRace(r, _appContext.LapTimePrecision);
                        break;
                    // Mass start distances produce no race, so a start number may yield an empty set.
                    case DistanceType.MassStart:
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }

                if (race != null)
                {
                    race.Finished += RaceOnFinished;
                    races.Add(race);
                }
            }

            _raceController.Races.Clear();
            _raceController.Races.AddRange(races);
        }

        /// <summary>
        /// Example: with AutoSwitchTimer at 5 and two shown races, the first to finish does
        /// nothing; when the second finishes the countdown starts at 5, provided a later start
        /// number exists.
        /// </summary>
        private void RaceOnFinished(object sender, EventArgs eventArgs)
        {
            if (!HasNextRace || !_appContext.AutoSwitchTimer.HasValue)
                return;

            if (_raceController.Races.All(x => x.State == RaceStates.Finished))
                AutoSwitchCountDown = _appContext.AutoSwitchTimer.GetValueOrDefault();
        }

        private void AutoNextTimerOnElapsed(object sender, ElapsedEventArgs elapsedEventArgs)
        {
            // Timer events arrive off the UI thread, so the countdown and any reload of Races are
            // run on the WPF dispatcher; without a current Application the tick is dropped.
            Application.Current?.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                // Example: at 1 the next start number is loaded, then the setter gets 0 and stops
                // the timer; at 5 the setter gets 4 and restarts the timer for the next second.
                if (_autoSwitchCountDown - 1 == 0)
                    NextRace();
                AutoSwitchCountDown -= 1;
            }));
        }

        private void PreviousRace()
        {
            // Replaces all shown races with those of the number just below the lowest shown one.
            GotoStartNumber(_raceController.Races.LowestStartNumber - 1);
        }

        private void NextRace()
        {
            // Replaces all shown races, even when several start numbers were added, with the
            // number just above the highest shown one.
            GotoStartNumber(_raceController.Races.HighestStartNumber + 1);
        }

        private void PauseRace()
        {
            SelectedRace.Pause(SelectedRace.State == RaceStates.Racing);
        }

        private async void SetFall()
        {
            // The value returned by the results controller is written back so the race shows the
            // stored fall state.
            var fall = await _resultsController.SetFallAsync(SelectedRace.ResultId);
            SelectedRace.Fall = fall;
        }

        private async void SetManualTiming()
        {
            // As with SetFall, the race takes the manual-timing flag the results controller
            // returns.
            var manualTiming = await _resultsController.SetManualTimingAsync(SelectedRace.ResultId);
            SelectedRace.IsManualTime = manualTiming;
        }

        /// <summary>
        /// Appends the races of the next start number to the shown ones instead of replacing them.
        /// </summary>
        private void AddRace()
        {
            // Ordering by start number has no effect after this filter, so armband decides the
            // order; mass start yields no races and leaves the shown ones unchanged.
            var results = _clockResultsController.Results
                .Where(x => x.StartNumber == _raceController.Races.HighestStartNumber + 1)
                .OrderBy(x => x.StartNumber).ThenBy(x => x.Armband).ToList();
            var races = new List<IRace>();
            switch (_raceController.Competition.Distance.DistanceType)
            {
                case DistanceType.IndividualDistance:
                    foreach (var r in results)
                    {
                        races.Add(new IndividualRace(r, _appContext.LapTimePrecision));
                    }
                    break;
                case DistanceType.TeamPursuit:
                case DistanceType.TeamRelay:
                case DistanceType.TeamSprint:
                    foreach (var r in results)
                    {
                        races.Add(new TeamRace(r, _appContext.LapTimePrecision));
                    }
                    break;
                case DistanceType.MassStart:
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
            foreach (var race in races)
            {
                // Hooked so that auto-switching waits for the appended races to finish as well.
                race.Finished += RaceOnFinished;
            }
            _raceController.Races.AddRange(races);
        }

        private void RemoveRace()
        {
            // The matching races are copied to a list first because removing from the collection
            // while enumerating it would break the enumeration.
            foreach (var race in _raceController.Races.Where(x => x.StartNumber == _raceController.Races.HighestStartNumber).ToList())
            {
                _raceController.Races.Remove(race);
            }
        }

        private void RacesOnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            NextCommand.RaiseCanExecuteChanged();
            PreviousCommand.RaiseCanExecuteChanged();
            AddRaceCommand.RaiseCanExecuteChanged();
            RemoveRaceCommand.RaiseCanExecuteChanged();
            ResetRacesCommand.RaiseCanExecuteChanged();
            // Persisted so the next RaceViewModel reopens this start number.
            _appContext.LastStartNumber = _raceController.Races.HighestStartNumber;
        }

        private void ResetRaces()
        {
            // The reset runs only after the user confirms with Yes; any other answer leaves all
            // races untouched.
            _dialogService.ShowConfirmation(_rm.GetString("ResetRacesDialog_Message"),
                _rm.GetString("ResetRaceDialog_Title"), FenraTor.Infrastructure.Controls.MessageBox.MessageBoxImage.Warning, async confirmation =>
                {
                    if (confirmation.Result is not ButtonResult.Yes)
                    {
                        return;
                    }

                    // Races are reset one after another, each awaited before the next starts.
                    foreach (var race in Races.Cast<IRace>())
                    {
                        await ResetRace(race, _appContext.IsMasterClock);
                    }
                });
        }

        private async System.Threading.Tasks.Task ResetRace(IRace race, bool resetRaceAndResult)
        {
            // If either store call throws, race.Reset is not reached and the race keeps its state.
            await _clockResultsController.ResetResultAsync(race.ClockResultId);
            if (resetRaceAndResult)
            {
                await _resultsController.ResetResultAsync(race.ResultId);
            }

            race.Reset();
        }

        #endregion
    }
}
