/*
 * Drives a mass-start race screen. It builds one race per clock result into the race controller
 * and shows them through a collection view. It turns controller state into bindable state text,
 * laps to go, start time and skater counts. Changes from the controller, its race list, each race,
 * the clock results and each result, and the elimination projection all lead to
 * RefreshSkaterCounts or to command CanExecute refreshes. Every command checks the shared
 * _isResetting flag, so all are disabled while a dialog or async action runs. Dispose detaches
 * every handler, and later count refreshes and LoadRaces calls then do nothing.
 */
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using System;
using FenraTor.Infrastructure;
using FenraTor.Infrastructure.Controls.MessageBox;
using FenraTor.RaceController.Controllers;
using FenraTor.RaceController.Controllers.Models;
using FenraTor.RaceController.Interfaces;
using FenraTor.RaceController.Models;
using FenraTor.RaceController.Resources.I18N;
using FenraTor.RaceController.Services;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Resources;
using System.Threading.Tasks;
using System.Collections.Specialized;
using System.Windows.Data;
using FenraTor.Infrastructure.Interfaces;

namespace FenraTor.RaceController.ViewModels {
	public class MassStartRaceViewModel : BindableBase, IDisposable {
		private readonly IMassStartRaceController _raceController;
		private readonly IDialogService _dialogService;
		private readonly IFenraTorContext _appContext;
		private readonly IClockResultsController _clockResultsController;
		private readonly IResultsController _resultsController;
		private readonly IMassStartFormatPolicy _formatPolicy;
		private readonly RaceSessionAuthority _authority;
		private readonly IEliminationRaceResetService _eliminationRaceResetService;
		private System.Resources.ResourceManager _rm = new ResourceManager(typeof(Strings));
		/// <summary>
		/// Result view models that currently have ClockResultOnPropertyChanged attached, kept so
		/// the handler can be removed before resubscribing or on dispose; the set keeps the same
		/// instance from being subscribed twice.
		/// </summary>
		private readonly HashSet<ClockResultViewModel> _observedResults = new HashSet<ClockResultViewModel>();
		/// <summary>
		/// Races keyed by ClockResultId so IsLocallyInRace can find a result's race; Dictionary.Add
		/// in ObserveRaces throws if two races share a ClockResultId.
		/// </summary>
		private readonly Dictionary<int, IRace> _observedRaces = new Dictionary<int, IRace>();
		/// <summary>
		/// Busy flag shared by reset, finish, stop and restart; every command's CanExecute checks
		/// it, so only one of these actions runs at a time.
		/// </summary>
		private bool _isResetting;
		private readonly IClockRaceRestartController? _restartController;
		private bool _disposed;
		private int _skatersInRace;
		private int _totalSkaters;

		public MassStartRaceViewModel(IMassStartRaceController raceController, IDialogService dialogService,
			IFenraTorContext appContext, IClockResultsController clockResultsController,
			IResultsController resultsController, IMassStartFormatPolicy formatPolicy,
			RaceSessionAuthority authority, IEliminationRaceResetService eliminationRaceResetService) {
			_raceController = raceController;
			// Null when the race controller lacks restart support; ShowRestartControls is then
			// false, which guards every null-forgiving use below.
			_restartController = raceController as IClockRaceRestartController;
			_dialogService = dialogService;
			_appContext = appContext;
			_clockResultsController = clockResultsController;
			_resultsController = resultsController;
			_formatPolicy = formatPolicy;
			_authority = authority ?? throw new ArgumentNullException(nameof(authority));
			_eliminationRaceResetService = eliminationRaceResetService ??
				throw new ArgumentNullException(nameof(eliminationRaceResetService));
			// Wraps the controller's own race collection, so Races.Count in the CanExecute checks
			// follows races added or cleared there.
			Races = new ListCollectionView(raceController.Races);
			ResetCommand = new DelegateCommand(ResetRaces,
				() => CanResetAll(ShowResetAll, Races.Count, _isResetting));
			FinishCommand = new DelegateCommand(FinishRaces,
				() => !_isResetting &&
					(_raceController.RaceStates == RaceStates.Racing ||
						_raceController.RaceStates == RaceStates.Pause) &&
					Races.Count > 0);
			PauseCommand = new DelegateCommand(PauseRaces,
				() => !_isResetting &&
					(_raceController.RaceStates == RaceStates.Racing ||
						_raceController.RaceStates == RaceStates.Pause) &&
					Races.Count > 0);
			// The && short-circuits on ShowRestartControls, so _restartController is only
			// dereferenced when it is non-null.
			StopCommand = new DelegateCommand(StopRace,
				() => ShowRestartControls && !_isResetting &&
					_restartController!.RestartStatus == ClockRaceStatus.Running);
			PrepareRestartCommand = new DelegateCommand(PrepareRestart,
				() => ShowRestartControls && !_isResetting &&
					_restartController!.RestartStatus == ClockRaceStatus.Stopped);
			if (_restartController != null)
				_restartController.PropertyChanged += RestartControllerOnPropertyChanged;
			// Must be attached before LoadRaces runs, because LoadRaces fills the race list and
			// the resulting CollectionChanged is what calls ObserveRaces for the new races.
			raceController.Races.CollectionChanged += RacesOnCollectionChanged;
			raceController.PropertyChanged += RaceControllerOnPropertyChanged;
			_clockResultsController.Results.CollectionChanged += ClockResultsOnCollectionChanged;
			_resultsController.EliminationProjectionChanged += EliminationProjectionOnChanged;
			ObserveClockResults();
			(raceController as EliminationRaceController)?.AttachClockResults(clockResultsController as ClockResultsController);
			LoadRaces();
			RefreshSkaterCounts();
		}

		public bool ShowResetAll => ShouldShowAllParticipantReset(_formatPolicy.IsElimination);
		public bool ShowRestartControls => _formatPolicy.IsElimination && _restartController != null;
		public bool ShowAutoPause => !_formatPolicy.IsElimination;

		private void RaceControllerOnPropertyChanged(object sender, PropertyChangedEventArgs e) {
			// An empty or null property name means all properties changed, so it is treated like a
			// RaceStates change.
			if (e.PropertyName == "RaceStates" || string.IsNullOrEmpty(e.PropertyName)) {
				RaisePropertyChanged(nameof(State));
				RaisePropertyChanged(nameof(StateText));
				RaisePropertyChanged(nameof(LapsToGo));
				FinishCommand.RaiseCanExecuteChanged();
				PauseCommand.RaiseCanExecuteChanged();
				RefreshSkaterCounts();
			}
			if (e.PropertyName == "Lap" || e.PropertyName == "LapCount")
				RaisePropertyChanged(nameof(LapsToGo));
			if (e.PropertyName == "StartTime" || string.IsNullOrEmpty(e.PropertyName))
				RaisePropertyChanged(nameof(StartTimeDisplay));
		}

		public IMassStartRaceController MassStartRaceController => _raceController;
		public RaceStates State => _raceController.RaceStates;

		public string StateText {
			get {
				// Outside restart mode, or while the restart clock runs, the text comes from the
				// resource key "MassStartState" plus the enum name, falling back to the bare enum
				// name; otherwise it shows stopped or awaiting-start text.
				if (!ShowRestartControls || _restartController!.RestartStatus == ClockRaceStatus.Running)
					return _rm.GetString("MassStartState" + State) ?? State.ToString();
				return _rm.GetString(_restartController.RestartStatus == ClockRaceStatus.Stopped
					? "ClockRaceStopped"
					: "ClockRaceAwaitingStart")!;
			}
		}

		/// <summary>
		/// Laps already done are Lap minus one, with Lap below 1 treated as 1. With LapCount 25 and
		/// Lap 10, the result is 25 - 9 = 16; with Lap 0 it is 25. The result never drops below 0,
		/// and it is 0 once finished.
		/// </summary>
		public int LapsToGo => State == RaceStates.Finished
			? 0
			: Math.Max(0, Math.Max(0, _raceController.LapCount) - (Math.Max(1, _raceController.Lap) - 1));

		/// <summary>
		/// StartTime is read as seconds; 3725.5 becomes "01:02:05.50". Because the format uses hh,
		/// any whole days are dropped.
		/// </summary>
		public string StartTimeDisplay => _raceController.StartTime.HasValue
			? TimeSpan.FromSeconds((double)_raceController.StartTime.Value).ToString(@"hh\:mm\:ss\.ff", CultureInfo.InvariantCulture)
			: "—";

		public int SkatersInRace {
			get => _skatersInRace;
			private set => SetProperty(ref _skatersInRace, value);
		}

		public int TotalSkaters {
			get => _totalSkaters;
			private set => SetProperty(ref _totalSkaters, value);
		}

		/// <summary>
		/// Detaches from all previously observed results and attaches afresh to the current list,
		/// whatever kind of collection change occurred.
		/// </summary>
		private void ObserveClockResults() {
			foreach (var result in _observedResults)
				result.PropertyChanged -= ClockResultOnPropertyChanged;
			_observedResults.Clear();
			foreach (var result in _clockResultsController.Results)
				if (_observedResults.Add(result))
					result.PropertyChanged += ClockResultOnPropertyChanged;
		}

		private void ClockResultsOnCollectionChanged(object sender,
			NotifyCollectionChangedEventArgs e) {
			ObserveClockResults();
			RefreshSkaterCounts();
		}

		private void ClockResultOnPropertyChanged(object sender, PropertyChangedEventArgs e) {
			if (e.PropertyName == nameof(ClockResultViewModel.Status) ||
				string.IsNullOrEmpty(e.PropertyName))
				RefreshSkaterCounts();
		}

		private void EliminationProjectionOnChanged(object? sender, EventArgs e) {
			if (_formatPolicy.IsElimination)
				RefreshSkaterCounts();
		}

		/// <summary>
		/// Does nothing after Dispose, because late events from controllers may still arrive.
		/// </summary>
		private void RefreshSkaterCounts() {
			if (_disposed)
				return;
			var results = _clockResultsController.Results;
			TotalSkaters = results.Count;
			// Elimination rows remain present after a participant is eliminated, so the
			// fixed roster size is not an "in race" count.
			var projected = _formatPolicy.IsElimination
				? _resultsController.EliminationProjection?.Participants
					.ToDictionary(x => x.ResultId)
				: null;
			// Finished races count nobody. Otherwise, in elimination a result found in the
			// projection counts only while its projected Status is null. Any other result falls
			// back to IsLocallyInRace. ToDictionary throws if the projection repeats a ResultId.
			SkatersInRace = State == RaceStates.Finished
				? 0
				: results.Count(result => projected != null &&
					projected.TryGetValue(result.ResultId, out var participant)
					? participant.Status == null
					: IsLocallyInRace(result));
		}

		/// <summary>
		/// A result with any status other than Finished is out. Otherwise its race decides: in
		/// while that race is not finished. A result with no matching race counts only when it has
		/// no status at all.
		/// </summary>
		private bool IsLocallyInRace(ClockResultViewModel result) {
			if (result.Status is { } status && status != ResultStatus.Finished)
				return false;
			if (!_observedRaces.TryGetValue(result.ClockResultId, out var race))
				return result.Status == null;
			return race.State != RaceStates.Finished;
		}

		/// <summary>
		/// Same detach-then-reattach pattern as ObserveClockResults, rebuilt on every change to the
		/// race list.
		/// </summary>
		private void ObserveRaces() {
			foreach (var race in _observedRaces.Values)
				race.PropertyChanged -= RaceOnPropertyChanged;
			_observedRaces.Clear();
			foreach (IRace race in _raceController.Races) {
				_observedRaces.Add(race.ClockResultId, race);
				race.PropertyChanged += RaceOnPropertyChanged;
			}
		}

		private void RaceOnPropertyChanged(object? sender, PropertyChangedEventArgs e) {
			if (e.PropertyName == nameof(IRace.State) || string.IsNullOrEmpty(e.PropertyName))
				RefreshSkaterCounts();
		}

		private void RacesOnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e) {
			ObserveRaces();
			RefreshSkaterCounts();
			ResetCommand.RaiseCanExecuteChanged();
			FinishCommand.RaiseCanExecuteChanged();
			PauseCommand.RaiseCanExecuteChanged();
		}

		/// <summary>
		/// Clears and rebuilds every race from a snapshot of the clock results, so changes to that
		/// list during the loop cannot break enumeration. Each race is added to the controller
		/// before its laps are loaded. Sprint points are recalculated only after all races exist,
		/// then elimination controllers restore their clock races.
		/// </summary>
		public void LoadRaces() {
			if (_disposed)
				return;
			_raceController.Races.Clear();
			foreach (var result in _clockResultsController.Results.ToList()) {
				var race = new MassStartRace(result, _appContext.LapTimePrecision, result.CapNumber,
					_formatPolicy.TotalLaps);
				_raceController.Races.Add(race);
				race.LoadLaps(result.ClockLaps.ToList());
			}
			_raceController.RecalculateSprintPoints();
			(_raceController as EliminationRaceController)?.RestoreClockRaces();
		}

		public ListCollectionView Races { get; }

		/// <summary>
		/// The CanExecute check is repeated because this async void handler can be called directly.
		/// An early return on a declined dialog still passes through finally, which clears the busy
		/// flag.
		/// </summary>
		private async void ResetRaces() {
			if (!CanResetAll(ShowResetAll, Races.Count, _isResetting))
				return;
			_isResetting = true;
			RefreshControlCommands();
			try {
				var confirmation = await _dialogService.ShowConfirmationAsync(
					_rm.GetString("ResetRacesDialog_Message")!,
					_rm.GetString("ResetRaceDialog_Title")!, MessageBoxImage.Question, null, null);
				if (confirmation != ButtonResult.Yes)
					return;
				await ResetConfirmedAsync();
			}
			catch (Exception exception) {
				_dialogService.ShowNotification(exception.Message,
					_rm.GetString("ResetRaceDialog_Title")!, MessageBoxImage.Error, null);
			}
			finally {
				_isResetting = false;
				RefreshControlCommands();
			}
		}

		private async Task ResetConfirmedAsync() {
			// Elimination hands all clock result ids to the reset service, passing the
			// controller's ResetRaces as a callback, and skips the per-race loop.
			if (_formatPolicy.IsElimination) {
				var resultIds = _clockResultsController.Results
					.Select(result => result.ClockResultId)
					.ToArray();
				await _eliminationRaceResetService.ResetAsync(resultIds, _raceController.ResetRaces);
				return;
			}
			// Races are reset one at a time. With isEliminationRace false, official results are
			// reset only when this app instance is the master clock.
			foreach (var race in Races.Cast<IRace>())
				await ResetRace(race, ShouldResetOfficialResult(isEliminationRace: false,
					_authority, _appContext.IsMasterClock));
			_raceController.ResetRaces();
		}

		/// <summary>
		/// Any restart controller property change refreshes the stop or awaiting text and all
		/// command states.
		/// </summary>
		private void RestartControllerOnPropertyChanged(object? sender,
			PropertyChangedEventArgs e) {
			RaisePropertyChanged(nameof(StateText));
			RefreshControlCommands();
		}

		private void RefreshControlCommands() {
			ResetCommand.RaiseCanExecuteChanged();
			FinishCommand.RaiseCanExecuteChanged();
			PauseCommand.RaiseCanExecuteChanged();
			StopCommand.RaiseCanExecuteChanged();
			PrepareRestartCommand.RaiseCanExecuteChanged();
		}

		private async void StopRace() {
			if (!StopCommand.CanExecute())
				return;
			_isResetting = true;
			RefreshControlCommands();
			try {
				var confirmation = await _dialogService.ShowConfirmationAsync(
					_rm.GetString("StopClockDialogMessage")!,
					_rm.GetString("StopClockButton")!, MessageBoxImage.Question, null, null);
				if (confirmation == ButtonResult.Yes)
					await _restartController!.StopAsync();
			}
			catch (Exception exception) {
				_dialogService.ShowNotification(exception.Message,
					_rm.GetString("StopClockButton")!, MessageBoxImage.Error, null);
			}
			finally {
				_isResetting = false;
				RefreshControlCommands();
			}
		}

		private async void PrepareRestart() {
			if (!PrepareRestartCommand.CanExecute())
				return;
			_isResetting = true;
			RefreshControlCommands();
			try {
				// Turns the callback-style ShowDialog into something awaitable; the dialog gets
				// the lap count and a suggested lap and returns the chosen restartLap on OK.
				var completion = new TaskCompletionSource<IDialogResult>();
				var parameters = new DialogParameters();
				parameters.Add("lapCount", _raceController.LapCount);
				parameters.Add("restartLap", _restartController!.SuggestedRestartLap);
				_dialogService.ShowDialog("RestartLapDialogView", parameters,
					result => completion.TrySetResult(result));
				var result = await completion.Task;
				if (result.Result == ButtonResult.OK)
					await _restartController.PrepareRestartAsync(
						result.Parameters.GetValue<int>("restartLap"));
			}
			catch (Exception exception) {
				_dialogService.ShowNotification(exception.Message,
					_rm.GetString("RestartLapDialogTitle")!, MessageBoxImage.Error, null);
			}
			finally {
				_isResetting = false;
				RefreshControlCommands();
			}
		}

		private async void FinishRaces() {
			if (!FinishCommand.CanExecute())
				return;
			_isResetting = true;
			RefreshControlCommands();
			try {
				var confirmation = await _dialogService.ShowConfirmationAsync(
					_rm.GetString("FinishRacesDialog_Message")!,
					_rm.GetString("FinishRacesDialog_Title")!, MessageBoxImage.Question, null, null);
				if (confirmation == ButtonResult.Yes)
					_raceController.FinishRace();
			}
			catch (Exception exception) {
				_dialogService.ShowNotification(exception.Message,
					_rm.GetString("FinishRacesDialog_Title")!, MessageBoxImage.Error, null);
			}
			finally {
				_isResetting = false;
				RefreshControlCommands();
			}
		}

		/// <summary>
		/// Pausing runs directly, with no confirmation and without setting the busy flag.
		/// </summary>
		private void PauseRaces() {
			_raceController.PauseRace();
		}

		/// <summary>
		/// The clock result is always reset; the official result only when the flag, supplied by
		/// ShouldResetOfficialResult, is true.
		/// </summary>
		private async Task ResetRace(IRace race, bool isMasterClock) {
			await _clockResultsController.ResetResultAsync(race.ClockResultId);
			if (isMasterClock)
				await _resultsController.ResetResultAsync(race.ResultId);
		}

		/// <summary>
		/// Elimination races use the session authority's master-clock flag, other races use the
		/// caller's current flag. A null authority throws even when the flag it holds is not used.
		/// </summary>
		internal static bool ShouldResetOfficialResult(bool isEliminationRace,
			RaceSessionAuthority authority,
			bool currentMasterClock) {
			if (authority == null)
				throw new ArgumentNullException(nameof(authority));
			return isEliminationRace ? authority.IsMasterClock : currentMasterClock;
		}

		/// <summary>
		/// Returns true for either format, so ShowResetAll is always true and only race count and
		/// the busy flag gate reset.
		/// </summary>
		internal static bool ShouldShowAllParticipantReset(bool isEliminationRace) => true;

		internal static bool CanResetAll(bool isVisible, int raceCount, bool isResetting)
			=> isVisible && raceCount > 0 && !isResetting;

		public DelegateCommand StopCommand { get; }
		public DelegateCommand PrepareRestartCommand { get; }
		public DelegateCommand ResetCommand { get; }
		public DelegateCommand FinishCommand { get; }
		public DelegateCommand PauseCommand { get; }

		/// <summary>
		/// Calling it more than once is harmless. _disposed is set first so any refresh triggered
		/// while detaching returns early.
		/// </summary>
		public void Dispose() {
			if (_disposed)
				return;
			_disposed = true;
			if (_restartController != null)
				_restartController.PropertyChanged -= RestartControllerOnPropertyChanged;
			_raceController.Races.CollectionChanged -= RacesOnCollectionChanged;
			_raceController.PropertyChanged -= RaceControllerOnPropertyChanged;
			_clockResultsController.Results.CollectionChanged -= ClockResultsOnCollectionChanged;
			_resultsController.EliminationProjectionChanged -= EliminationProjectionOnChanged;
			foreach (var result in _observedResults)
				result.PropertyChanged -= ClockResultOnPropertyChanged;
			_observedResults.Clear();
			foreach (var race in _observedRaces.Values)
				race.PropertyChanged -= RaceOnPropertyChanged;
			_observedRaces.Clear();
		}
	}
}
