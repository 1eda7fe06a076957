/*
 * Runs a mass-start race results screen with two views. The first is a live-sorted view of the
 * race controller's races. The second is a correction table for one chosen lap. Choosing a lap
 * rebuilds LapResults from each race's recorded laps and ranks them by passage time. Editing a
 * row's Time saves a manual-passing pulse and lap through the lap store, updates the race in
 * memory and recalculates sprint points. The pause, eliminate, reset and remove-lap commands
 * depend on the current selection, the race state and a pending restart, and are re-queried
 * whenever the controller reports an IsPreparing or RaceStates change; Dispose detaches from that
 * event.
 */
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using FenraTor.Infrastructure;
using FenraTor.Infrastructure.Controls.MessageBox;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.RaceController.Interfaces;
using FenraTor.RaceController.Models;
using FenraTor.RaceController.PulseRouters;
using FenraTor.RaceController.Resources.I18N;
using FenraTor.RaceController.Services;
using FenraTor.RaceController.Support;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Data;

namespace FenraTor.RaceController.ViewModels
{
    public class MassStartResultListViewModel : ViewModel, IDisposable
    {
        /// <summary>
        /// One entry in the lap filter; a null LapNumber marks the "All" entry, which shows the
        /// overall results instead of a lap table.
        /// </summary>
        public class LapChoice
        {
            public string Lap { get; set; }
            public int? LapNumber { get; set; }
        }

        public class MassStartRaceComparer : Comparer<MassStartRace>
        {
            /// <summary>
            /// Nulls sort last, more laps sort first, and within the same lap a lower Time sorts
            /// first; ties fall back to StartNumber and then CapNumber, both ascending. Example: A
            /// (lap 5, time 300), B (lap 5, time 290) and C (lap 4, time 250) sort as B, A, C.
            /// </summary>
            public override int Compare(MassStartRace x, MassStartRace y)
            {
                if (x == null && y != null) return 1;
                if (x != null && y == null) return -1;
                if (x == null) return 0;

                if (x.Lap > y.Lap) return -1;
                if (x.Lap < y.Lap) return 1;

                if (x.Time > y.Time) return 1;
                if (x.Time < y.Time) return -1;

                if (x.StartNumber < y.StartNumber) return -1;
                if (x.StartNumber > y.StartNumber) return 1;

                if (x.CapNumber < y.CapNumber) return -1;
                if (x.CapNumber > y.CapNumber) return 1;

                return 0;
            }
        }

        private readonly IFenraTorContext _appContext;
        private readonly IClockResultsController _clockResultsController;
        private readonly ClockLapStore _lapStore;
        private readonly IMassStartFormatPolicy _formatPolicy;
        private readonly IEliminationParticipantResetService _participantResetService;
        private readonly IDialogService _dialogService;
        /// <summary>
        /// True while a confirmed reset is awaiting the service; it keeps ResetParticipantCommand
        /// disabled so that a second reset cannot start.
        /// </summary>
        private bool _isResetting;

        private readonly IMassStartRaceController _raceController;
        private readonly IClockRaceRestartController _restartController;
        /// <summary>
        /// Reads false when the race controller does not also implement
        /// IClockRaceRestartController.
        /// </summary>
        public bool IsPreparingRestart => _restartController?.IsPreparing ?? false;

        private readonly List<LapChoice> _lapChoices = new();

        public ListCollectionView LapChoices { get; set; }

        private LapChoice _selectedLapChoice;
        public LapChoice SelectedLapChoice
        {
            get { return _selectedLapChoice; }
            set
            {
                // A new choice rebuilds the lap table and switches which of the two views is
                // shown.
                SetProperty(ref _selectedLapChoice, value, () =>
                {
                    ChangeLapSelection();
                    RaisePropertyChanged(nameof(ShowLapView));
                    RaisePropertyChanged(nameof(ShowResultView));
                });
            }
        }

        public bool ShowLapView => SelectedLapChoice?.LapNumber != null;
        public bool ShowResultView => !ShowLapView;

        public ObservableRaceCollection Results { get; }
        public Prism.Commands.DelegateCommand RemoveLapCommand { get; }
        public Prism.Commands.DelegateCommand PauseCommand { get; }
        public Prism.Commands.DelegateCommand EliminateCommand { get; }
        public Prism.Commands.DelegateCommand ResetParticipantCommand { get; }
        public bool ShowParticipantReset => ShouldShowParticipantReset(_formatPolicy.IsElimination);
        public bool ShowEliminate => _formatPolicy.IsElimination;
        public bool ShowSprintPoints => !_formatPolicy.IsElimination;
        /// <summary>
        /// A width of 0 hides the sprint-points column in elimination races.
        /// </summary>
        public double SprintPointColumnWidth => ShowSprintPoints ? 100 : 0;

        private IMassStartRace _selectedMassStartRace;
        public IMassStartRace SelectedMassStartRace
        {
            get { return _selectedMassStartRace; }
            set
            {
                SetProperty(ref _selectedMassStartRace, value, () =>
                {
                    PauseCommand.RaiseCanExecuteChanged();
                    EliminateCommand.RaiseCanExecuteChanged();
                    ResetParticipantCommand.RaiseCanExecuteChanged();
                });
            }
        }

        public ObservableCollection<MassStartLapResultRow> LapResults { get; } = new();

        private MassStartLapResultRow _selectedLapResultRow;
        public MassStartLapResultRow SelectedLapResultRow
        {
            get { return _selectedLapResultRow; }
            set { SetProperty(ref _selectedLapResultRow, value, () => RemoveLapCommand.RaiseCanExecuteChanged()); }
        }

        public MassStartResultListViewModel(
            IFenraTorContext appContext,
            IMassStartRaceController raceController,
            IClockResultsController clockResultsController,
            ClockLapStore lapStore,
            IMassStartFormatPolicy formatPolicy,
            IEliminationParticipantResetService participantResetService,
            IDialogService dialogService)
        {
            _appContext = appContext;
            _raceController = raceController;
            // The cast yields null for controllers without restart support, so IsPreparingRestart
            // reads it null-conditionally.
            _restartController = raceController as IClockRaceRestartController;
            _clockResultsController = clockResultsController;
            _lapStore = lapStore;
            _formatPolicy = formatPolicy;
            _participantResetService = participantResetService 
                ?? throw new ArgumentNullException(nameof(participantResetService));
            _dialogService = dialogService 
                ?? throw new ArgumentNullException(nameof(dialogService));

            Results = raceController.Races;

            // GetDefaultView returns the same view for every binding to Results. Live sorting
            // re-runs the custom comparer whenever one of the listed properties changes on an
            // item.
            var cv = (ListCollectionView)CollectionViewSource.GetDefaultView(Results);
            cv.CustomSort = new MassStartRaceComparer();
            cv.LiveSortingProperties.Add("Rank");
            cv.LiveSortingProperties.Add("Lap");
            cv.LiveSortingProperties.Add("SprintPoints");
            cv.LiveSortingProperties.Add("Time");
            cv.IsLiveSorting = true;

            // init laps for corrections
            _lapChoices.Add(new LapChoice()
            {
                Lap = "All",
                LapNumber = null
            });

            // TotalLaps = 3 yields the choices "All", "1", "2" and "3".
            for (var i = 0; i < formatPolicy.TotalLaps; i++)
            {
                _lapChoices.Add(new LapChoice()
                {
                    Lap = $"{i + 1}",
                    LapNumber = i + 1
                });
            }

            LapChoices = new ListCollectionView(_lapChoices);
            // This runs before the commands exist. That works because the SelectedLapChoice
            // callback touches none of them, and "All" builds no lap rows.
            SelectedLapChoice = _lapChoices[0];

            // Every predicate reads IsPreparingRestart, which changes on the controller, so
            // RaceControllerOnPropertyChanged must re-raise CanExecuteChanged on all four
            // commands.
            RemoveLapCommand = new DelegateCommand(ExecuteRemoveLap, () => !IsPreparingRestart && SelectedLapResultRow != null);
            PauseCommand = new DelegateCommand(ExecutePauseRace,
                () => !IsPreparingRestart && SelectedMassStartRace != null && raceController.RaceStates != RaceStates.Finished);
            EliminateCommand = new DelegateCommand(ExecuteEliminate,
                () => !IsPreparingRestart && ShowEliminate && SelectedMassStartRace != null && raceController.RaceStates != RaceStates.Finished);
            ResetParticipantCommand = new DelegateCommand(
                ExecuteResetParticipant,
                () => !IsPreparingRestart && CanResetParticipant(ShowParticipantReset, SelectedMassStartRace != null, _isResetting));

            // Removed again in Dispose; without that, the controller keeps this view model
            // reachable.
            raceController.PropertyChanged += RaceControllerOnPropertyChanged;
        }

        private void RaceControllerOnPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            // A null or empty PropertyName means that all properties changed, so it refreshes as
            // well.
            if (!string.IsNullOrEmpty(args.PropertyName)
                && args.PropertyName != nameof(IClockRaceRestartController.IsPreparing)
                && args.PropertyName != nameof(IMassStartRaceController.RaceStates))
            {
                return;
            }

            RaisePropertyChanged(nameof(IsPreparingRestart));
            RemoveLapCommand.RaiseCanExecuteChanged();
            PauseCommand.RaiseCanExecuteChanged();
            EliminateCommand.RaiseCanExecuteChanged();
            ResetParticipantCommand.RaiseCanExecuteChanged();
        }

        public void Dispose()
        {
            _raceController.PropertyChanged -= RaceControllerOnPropertyChanged;
        }

        internal static bool ShouldShowParticipantReset(bool isEliminationRace)
        {
            return isEliminationRace;
        }

        /// <summary>
        /// Kept static, taking plain flags, so the enablement rule can be evaluated without
        /// building the view model.
        /// </summary>
        internal static bool CanResetParticipant(bool isVisible, bool hasSelection, bool isRunning)
        {
            return isVisible && hasSelection && !isRunning;
        }

        private void ExecuteResetParticipant()
        {
            // Rechecks the command's own predicate, so a call that arrives while the command is
            // disabled does nothing.
            if (!ResetParticipantCommand.CanExecute())
            {
                return;
            }

            // Captured before the dialog opens, so the reset targets the race selected at click
            // time even if the selection changes while the confirmation is showing.
            var selectedRace = SelectedMassStartRace;
            if (selectedRace == null)
            {
                return;
            }

            _dialogService.ShowConfirmation(
                Strings.ResetParticipantDialog_Message,
                Strings.ResetParticipantDialog_Title,
                MessageBoxImage.Warning,
                async confirmation =>
                {
                    // Restart preparation is checked again because it can begin while the
                    // confirmation is pending.
                    if (confirmation.Result != ButtonResult.Yes || IsPreparingRestart)
                    {
                        return;
                    }

                    // The flag disables the command for the duration of the await; the finally
                    // block clears it whether the reset succeeds or fails.
                    _isResetting = true;
                    ResetParticipantCommand.RaiseCanExecuteChanged();

                    try
                    {
                        await _participantResetService.ResetAsync(
                            selectedRace.ClockResultId,
                            selectedRace.ResultId,
                            selectedRace.Reset);
                    }
                    catch (Exception ex)
                    {
                        // A failed reset is reported in an error box and not rethrown, so the
                        // async callback ends normally.
                        _dialogService.ShowNotification(
                            ex.Message,
                            Strings.ResetParticipantDialog_Title,
                            MessageBoxImage.Error);
                    }
                    finally
                    {
                        _isResetting = false;
                        ResetParticipantCommand.RaiseCanExecuteChanged();
                    }
                });
        }

        private void ExecutePauseRace()
        {
            if (!PauseCommand.CanExecute())
            {
                return;
            }

            // Passes whether the selected race is currently Racing.
            if (SelectedMassStartRace != null)
                SelectedMassStartRace.Pause(SelectedMassStartRace.State == RaceStates.Racing);
        }

        /// <summary>
        /// Async void, so every failure of the edit is caught below and shown, because nothing
        /// awaits this method.
        /// </summary>
        private async void ExecuteRemoveLap()
        {
            if (!RemoveLapCommand.CanExecute()) return;

            // The row and race are captured before any await, so a change of selection during the
            // delete does not change its target.
            var row = SelectedLapResultRow;
            var race = row?.Race;
            if (race == null) return;

            try
            {
                await EditMeasurementAsync(async () =>
                {
                    await _lapStore.DeleteLap(race.ClockResultId, row.Lap);
                    // The stored lap is deleted first, then the in-memory lap is removed and the points
                    // recalculated, then the lap list is rebuilt so the deleted row disappears.
                    race.RemoveLap(row.Lap);
                    _raceController.RecalculateSprintPoints();
                    ChangeLapSelection();
                });
            }
            catch (Exception ex)
            {
                _dialogService.ShowNotification(
                    ex.Message,
                    string.Empty,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// For the "All" choice nothing is rebuilt; the old rows stay in LapResults but are hidden
        /// because ShowLapView is false.
        /// </summary>
        private void ChangeLapSelection()
        {
            if (SelectedLapChoice?.LapNumber != null)
            {
                LapResults.Clear();

                var items = new List<MassStartLapResultRow>();
                // Only races that have recorded the selected lap get a row; if a race holds that
                // lap number more than once, First takes the earliest entry.
                foreach (var res in Results.Cast<IMassStartRace>().Where(x => x.RaceLaps.Any(rl => rl.Number == SelectedLapChoice.LapNumber)))
                {
                    var lap = res.RaceLaps.First(x => x.Number == SelectedLapChoice.LapNumber);

                    var item = new MassStartLapResultRow(res, (int)lap.Number, lap.PassageTime);
                    // Each rebuild attaches a fresh handler, so editing a row's Time in the grid
                    // persists the correction through UpdateLap; other property changes are
                    // ignored.
                    item.PropertyChanged += async (sender, args) =>
                    {
                        var row = (MassStartLapResultRow)sender;

                        if (args.PropertyName == "Time")
                        {
                            try
                            {
                                await UpdateLap(row.Race, row.Lap, row.Time);
                            }
                            catch (Exception ex)
                            {
                                _dialogService.ShowNotification(ex.Message, string.Empty, MessageBoxImage.Error);
                            }
                        }
                    };

                    items.Add(item);
                }

                // Equal times share a rank and the next distinct time takes the following number.
                // Example: times 61.2, 61.2 and 63.0 receive ranks 1, 1 and 2.
                var count = 0;
                // The starting value is never compared, because the first item takes the count ==
                // 0 branch.
                decimal lastTime = 0;
                foreach (var item in items.OrderBy(x => x.Time).ToList())
                {
                    if (count == 0)
                    {
                        item.Rank = ++count;
                    }
                    else
                    {
                        if (item.Time == lastTime)
                        {
                            item.Rank = count;
                        }
                        else
                        {
                            item.Rank = ++count;
                        }
                    }

                    lastTime = item.Time;

                    LapResults.Add(item);
                }
            }
        }

        private async Task UpdateLap(IMassStartRace race, decimal lap, decimal time)
        {
            // During restart preparation the edit is dropped, although the row keeps showing the
            // typed time.
            if (IsPreparingRestart)
            {
                return;
            }

            // The correction is recorded as a ManualPassing pulse whose raw time is the edited
            // passage time.
            var pulse = new RawPulse()
            {
                ClockId = _appContext.TimingDevice.ClockId,
                CompetitionId = _appContext.SelectedCompetition.CompetitionId,
                CompetitorId = race.CompetitorId,
                RaceNumber = race.StartNumber,
                Type = DAL.Entities.PulseTypes.ManualPassing,
                RawTime = time
            };

            // IsFinalLap is set only when the edited lap equals the format's TotalLaps, for
            // example lap 10 of 10.
            var raceLap = new RaceLap()
            {
                ClockResultId = race.ClockResultId,
                Number = lap,
                PassageTime = time,
                IsLap = true,
                IsFinalLap = lap == _formatPolicy.TotalLaps
            };

            // Fills the loop on both the pulse and the lap for elimination races; for other
            // formats they stay unset.
            SetManualCorrectionLoop(_formatPolicy, lap, pulse, raceLap);

            // The order is: save to the store, then update the in-memory race, then recalculate
            // points, so a failed save leaves memory untouched.
            await EditMeasurementAsync(async () =>
            {
                await _lapStore.SaveRaceLap(pulse, raceLap, 0);
                race.UpdateLapManual(lap, time);
                _raceController.RecalculateSprintPoints();
            });
        }

        /// <summary>
        /// When the controller implements IClockRaceMeasurementEditor, the operation runs inside
        /// its EditMeasurementAsync; otherwise it runs directly.
        /// </summary>
        private Task EditMeasurementAsync(Func<Task> operation)
        {
            return _raceController is IClockRaceMeasurementEditor measurementEditor
                ? measurementEditor.EditMeasurementAsync(operation)
                : operation();
        }

        private void ExecuteEliminate()
        {
            if (!EliminateCommand.CanExecute()) return;

            // The race is paused only when SetStatus returns a non-null status.
            var status = _clockResultsController.SetStatus(SelectedMassStartRace.ClockResultId, DAL.Abstract.ResultStatus.Eliminated);
            SelectedMassStartRace.Pause(status != null);
        }

        /// <summary>
        /// Static and internal so the loop assignment can be checked in isolation; it mutates the
        /// given pulse and lap in place.
        /// </summary>
        internal static void SetManualCorrectionLoop(IMassStartFormatPolicy formatPolicy, decimal lapNumber, RawPulse pulse, RaceLap raceLap)
        {
            if (!formatPolicy.IsElimination)
            {
                return;
            }

            // The lap number is cast to int, so a fractional lap is truncated before the loop is
            // inferred.
            var loopName = formatPolicy.InferLoop((int)lapNumber);
            pulse.Loop = loopName;
            raceLap.Loop = loopName;
        }

        /// <summary>
        /// One row of the lap table. Lap and Time belong to the row and raise change notifications,
        /// while CapNumber, Cnr, Name and Country read through to the race without notifying.
        /// </summary>
        public class MassStartLapResultRow : BindableBase
        {
            private int _lap = 0;
            private decimal _time = 0;
            public readonly IMassStartRace Race;

            public MassStartLapResultRow(IMassStartRace race, int lap, decimal time)
            {
                Race = race;
                _lap = lap;
                _time = time;
            }

            private int _rank = 0;
            public int Rank
            {
                get { return _rank; }
                set { SetProperty(ref _rank, value, nameof(Rank)); }
            }
            public int? CapNumber => Race.CapNumber;
            public int Cnr => Race.CNR;
            public string Name => Race.CompetitorName;
            public DAL.Entities.Country Country => Race.Country;

            public int Lap
            {
                get { return _lap; }
                set 
                { 
                    SetProperty(ref _lap, value, nameof(Lap));
                }
            }
            public decimal Time
            {
                get { return _time; }
                // A changed Time triggers the handler attached in ChangeLapSelection, which saves
                // the new time.
                set { SetProperty(ref _time, value, nameof(Time)); }
            }
        }
    }
}
