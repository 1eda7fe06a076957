/*
 * Drives the elimination pane. It maps the results controller's elimination projection, its
 * results and the session's rounds into a Presentation, and rebuilds that whenever the projection
 * changes. Participant actions set Eliminated or Disqualified on the clock results controller.
 * They act on the local clock result whose ResultId matches the chosen row. Recalculation runs
 * asynchronously on the results controller. While it runs, or while the restart controller is
 * preparing, the status commands are disabled, and a change in either re-queries all participant
 * commands.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Prism.Commands;
using Prism.Services.Dialogs;
using FenraTor.DAL.Abstract;
using FenraTor.Infrastructure;
using FenraTor.Infrastructure.Controls.MessageBox;
using FenraTor.RaceController.Controllers.Models;
using FenraTor.RaceController.Interfaces;
using FenraTor.RaceController.Models;

namespace FenraTor.RaceController.ViewModels;

/// <summary>
/// View-model for the elimination projection pane.
/// </summary>
public sealed class EliminationResultListViewModel : ViewModel, IDisposable
{
    private readonly IResultsController _resultsController;
    private readonly IClockResultsController _clockResultsController;
    private readonly EliminationRaceSession _session;
    private readonly IDialogService _dialogService;
    private bool _isRecalculating;
    private readonly IClockRaceRestartController _restartController;
    private EliminationPresentationDisplay _presentation = new();
    private EliminationParticipantDisplay? _selectedParticipant;
    private EliminationParticipantDisplay? _selectedMissingParticipant;

    public EliminationResultListViewModel(
        IResultsController resultsController,
        IClockResultsController clockResultsController,
        EliminationRaceSession session,
        IDialogService dialogService,
        RaceSessionAuthority authority,
        bool isEliminationRace,
        IRaceController? raceController = null)
    {
        // Null when no race controller is passed or it does not implement
        // IClockRaceRestartController; the checks below then treat restart preparation as never
        // active.
        _restartController = raceController as IClockRaceRestartController;
        _resultsController = resultsController ?? throw new ArgumentNullException(nameof(resultsController));
        _clockResultsController = clockResultsController ?? throw new ArgumentNullException(nameof(clockResultsController));
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
        // Computed once, so authority changes after construction are not reflected in the button's
        // visibility.
        IsRecalculateVisible = ShouldShowRecalculate(isEliminationRace, authority);

        RecalculateCommand = new DelegateCommand(
            ExecuteRecalculate,
            () => CanRecalculate(IsRecalculateVisible, _isRecalculating));
        EliminateCommand = new DelegateCommand(
            ExecuteEliminate,
            () => CanSetParticipantStatus(SelectedParticipant));
        DisqualifyCommand = new DelegateCommand(
            () => SetParticipantStatus(SelectedParticipant, ResultStatus.Disqualified),
            () => CanSetParticipantStatus(SelectedParticipant));
        EliminateMissingParticipantCommand = new DelegateCommand<EliminationParticipantDisplay>(
            ExecuteEliminateMissingParticipant,
            CanEliminateMissingParticipant);
        if (_restartController is not null)
        {
            _restartController.PropertyChanged += RestartControllerOnPropertyChanged;
        }

        _resultsController.EliminationProjectionChanged += ResultsControllerOnEliminationProjectionChanged;
        // Builds the first Presentation now, so the pane has content before any projection change
        // arrives.
        Refresh();
    }

    public EliminationPresentationDisplay Presentation
    {
        get => _presentation;
        private set => SetProperty(ref _presentation, value);
    }

    public bool IsRecalculateVisible { get; }
    public DelegateCommand RecalculateCommand { get; }
    public DelegateCommand EliminateCommand { get; }
    public DelegateCommand DisqualifyCommand { get; }
    public DelegateCommand<EliminationParticipantDisplay> EliminateMissingParticipantCommand { get; }

    public EliminationParticipantDisplay? SelectedMissingParticipant
    {
        get => _selectedMissingParticipant;
        set => SetProperty(ref _selectedMissingParticipant, value);
    }

    public EliminationParticipantDisplay? SelectedParticipant
    {
        get => _selectedParticipant;
        set => SetProperty(ref _selectedParticipant, value, RaiseParticipantCanExecuteChanged);
    }

    /// <summary>
    /// Shows the recalculate action only for elimination races on the master clock.
    /// </summary>
    internal static bool ShouldShowRecalculate(bool isEliminationRace, RaceSessionAuthority authority)
    {
        if (authority == null) throw new ArgumentNullException(nameof(authority));
        return isEliminationRace && authority.IsMasterClock;
    }

    /// <summary>
    /// Recalculation is allowed while visible and not already running.
    /// </summary>
    internal static bool CanRecalculate(bool isVisible, bool isRunning) => isVisible && !isRunning;

    private async void ExecuteRecalculate()
    {
        // Blocks a second run while one is in progress, since Execute can be invoked without
        // checking CanExecute first.
        if (!RecalculateCommand.CanExecute()) return;
        _isRecalculating = true;
        // The participant commands are re-queried too, because CanSetParticipantStatus also reads
        // _isRecalculating.
        RaiseParticipantCanExecuteChanged();
        RecalculateCommand.RaiseCanExecuteChanged();
        try
        {
            await _resultsController.RecalculateAsync();
        }
        catch (Exception exception)
        {
            // An async void method has no caller to catch its failures, so they are shown here as
            // an error notification.
            _dialogService.ShowNotification(exception.Message, Resources.I18N.Strings.RecalculateDialog_Title, MessageBoxImage.Error);
        }
        finally
        {
            // Clearing the flag in finally re-enables the commands whether recalculation succeeded
            // or failed.
            _isRecalculating = false;
            RaiseParticipantCanExecuteChanged();
            RecalculateCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Returns null when no local clock result shares the participant's ResultId, which disables
    /// every status action for that row.
    /// </summary>
    private ClockResultViewModel? FindLocalResult(EliminationParticipantDisplay? participant) => _clockResultsController.Results.FirstOrDefault(x => x.ResultId == participant?.ResultId);

    /// <summary>
    /// Participant status actions need a local result and are blocked during recalculation or restart preparation.
    /// </summary>
    private bool CanSetParticipantStatus(EliminationParticipantDisplay? participant) => !_isRecalculating && _restartController?.IsPreparing != true && FindLocalResult(participant) != null;

    private void SetParticipantStatus(EliminationParticipantDisplay? participant, ResultStatus status)
    {
        if (!CanSetParticipantStatus(participant)) return;
        // The status is applied by the local result's ClockResultId, looked up again from the
        // ResultId. The commands are then re-queried so the buttons reflect the new state.
        _clockResultsController.SetStatus(FindLocalResult(participant)!.ClockResultId, status);
        RaiseParticipantCanExecuteChanged();
    }

    private void ExecuteEliminate()
    {
        SetParticipantStatus(SelectedParticipant, ResultStatus.Eliminated);
    }

    private bool CanEliminateMissingParticipant(EliminationParticipantDisplay? participant)
    {
        // On top of the common checks, the row must be listed in MissingEvidence and its local
        // result must not already be Eliminated. Order matters: the later checks run only after a
        // local result has been found.
        return CanSetParticipantStatus(participant)
            && Presentation.MissingEvidence.Any(x => x.ResultId == participant!.ResultId)
            && FindLocalResult(participant).Status != ResultStatus.Eliminated;
    }

    private void ExecuteEliminateMissingParticipant(EliminationParticipantDisplay? participant)
    {
        if (!CanEliminateMissingParticipant(participant)) return;
        SetParticipantStatus(participant, ResultStatus.Eliminated);
    }

    private void RaiseParticipantCanExecuteChanged()
    {
        EliminateCommand.RaiseCanExecuteChanged();
        DisqualifyCommand.RaiseCanExecuteChanged();
        EliminateMissingParticipantCommand.RaiseCanExecuteChanged();
    }

    private void RestartControllerOnPropertyChanged(object? sender, PropertyChangedEventArgs eventArgs)
    {
        if (string.IsNullOrEmpty(eventArgs.PropertyName) || eventArgs.PropertyName == nameof(IClockRaceRestartController.IsPreparing))
        {
            RaiseParticipantCanExecuteChanged();
        }
    }

    private void ResultsControllerOnEliminationProjectionChanged(object? sender, EventArgs eventArgs) => Refresh();

    private void Refresh()
    {
        // Ids are kept before mapping because the new Presentation holds new display objects, so
        // selections are restored by ResultId. A row no longer present leaves the selection null.
        var selectedResultId = SelectedParticipant?.ResultId;
        var selectedMissingResultId = SelectedMissingParticipant?.ResultId;
        Presentation = EliminationPresentationMapper.Map(_resultsController.EliminationProjection, _resultsController.Results, _session.Rounds);
        SelectedParticipant = Presentation.CurrentOrder.FirstOrDefault(x => x.ResultId == selectedResultId);
        SelectedMissingParticipant = Presentation.MissingEvidence.FirstOrDefault(x => x.ResultId == selectedMissingResultId);
        // Needed even when a selection is null both before and after, since MissingEvidence and
        // local statuses may have changed and the missing-row selection has no callback.
        RaiseParticipantCanExecuteChanged();
    }

    public void Dispose()
    {
        if (_restartController is not null)
        {
            _restartController.PropertyChanged -= RestartControllerOnPropertyChanged;
        }

        _resultsController.EliminationProjectionChanged -= ResultsControllerOnEliminationProjectionChanged;
    }
}
