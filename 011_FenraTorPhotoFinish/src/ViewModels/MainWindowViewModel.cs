// The main window's view model.
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data.Entity;
using System.IO;
using System.Windows;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.DAL.Extensions;
using FenraTor.Infrastructure;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.Infrastructure.Services;
using FenraTor.PhotoFinish.Commands;
using FenraTor.PhotoFinish.Interfaces;
using FenraTor.PhotoFinish.Models;
using FenraTor.PhotoFinish.PulseRouter;
using FenraTor.PhotoFinish.Resources.I18N;
using FenraTor.PhotoFinish.Services;
using FenraTor.Port.Abstract;
using Microsoft.Extensions.Logging;
using Prism.Commands;

namespace FenraTor.PhotoFinish.ViewModels;

/// <summary>
/// Shows the results of the selected competition. The photo-finish device's passings, routed by CNR (plus the
/// bib offset), are stored as pulses and fill the matched row's timing time; Sync stores those times as the
/// rows' final laps and clock results, Save stores the photo times as edited, and the status menu stores a
/// status (or resets the row).
/// </summary>
internal class MainWindowViewModel : ViewModel, IDisposable
{
    private readonly PhotoFinishActivation _activation;
    private readonly IAppAsyncCommandHandler<SavePulseCommand> _savePulse;
    private readonly IAppAsyncCommandHandler<SaveClockLapCommand> _saveClockLap;
    private readonly IAppAsyncCommandHandler<ClearClockLapsCommand> _clearClockLaps;
    private readonly IAppAsyncCommandHandler<SaveClockResultCommand> _saveClockResult;
    private readonly IAppAsyncCommandHandler<SaveTerminalEvidenceCommand> _saveTerminal;
    private readonly IAppAsyncCommandHandler<SaveFinalEvidenceCommand> _saveFinal;
    private readonly ILogger _logger;
    /// <summary>
    /// Captured on the constructing thread. Router passings are posted here, so rows are changed on
    /// that thread; without a current context, a plain one posts to the thread pool.
    /// </summary>
    private readonly SynchronizationContext _ui;
    /// <summary>
    /// Holds the last passing command of each row. Sync hands it to the handler so that the stored
    /// pulse is found again instead of a manual one being made. It is cleared on every activation.
    /// </summary>
    private readonly Dictionary<ResultRow, SavePulseCommand> _sources = new();
    /// <summary>
    /// Rebuilt by StartRouter. It is null while no competition is selected or the device is not a
    /// photo-finish one.
    /// </summary>
    private IPulseRouter? _router;
    private IReadOnlyList<Competition> _competitions = [];
    private ResultRow? _selectedResult;
    private int? _scheduleNumber;
    private int _offset;

    public MainWindowViewModel(IPhotoFinishAppContext appContext, PhotoFinishActivation activation,
        IAppAsyncCommandHandler<SavePulseCommand> savePulse, IAppAsyncCommandHandler<SaveClockLapCommand> saveClockLap,
        IAppAsyncCommandHandler<ClearClockLapsCommand> clearClockLaps, IAppAsyncCommandHandler<SaveClockResultCommand> saveClockResult,
        IAppAsyncCommandHandler<SaveTerminalEvidenceCommand> saveTerminal, IAppAsyncCommandHandler<SaveFinalEvidenceCommand> saveFinal,
        ILogger<MainWindowViewModel> logger)
    {
        AppContext = appContext;
        _activation = activation;
        (_savePulse, _saveClockLap, _clearClockLaps) = (savePulse, saveClockLap, clearClockLaps);
        (_saveClockResult, _saveTerminal, _saveFinal) = (saveClockResult, saveTerminal, saveFinal);
        _logger = logger;
        _ui = SynchronizationContext.Current ?? new SynchronizationContext();
        // Events are read once, newest start first; the list does not follow later changes to the
        // store.
        using (var db = appContext.GetDbContext())
            Events = db.Set<Event>().OrderByDescending(x => x.Start).ToList();
        ReloadClockCommand = new DelegateCommand(ReloadClock, HasClock);
        // Async work is started through Run without being awaited, so a failure is logged and
        // shown rather than lost. Every command except SavePhoto needs a timing device.
        SyncCommand = new DelegateCommand(() => _ = Run(Sync), HasClock);
        SaveCommand = new DelegateCommand(() => _ = Run(Save), HasClock);
        // ObservesProperty re-checks CanExecute when SelectedResult changes; device changes are
        // raised by hand in OnAppContextPropertyChanged.
        SetStatusCommand = new DelegateCommand<string>(code => _ = Run(() => SetStatus(code)), _ => SelectedResult != null && HasClock())
            .ObservesProperty(() => SelectedResult);
        SavePhotoCommand = new DelegateCommand(SavePhoto, () => SelectedResult?.HasFinishPhoto == true).ObservesProperty(() => SelectedResult);
        appContext.PropertyChanged += OnAppContextPropertyChanged;
        // Competitions are loaded first so the selection can be shown against the list; Activate
        // then opens the competition the context already has selected, if any.
        LoadCompetitions();
        Activate();
    }

    public IPhotoFinishAppContext AppContext { get; }
    public IReadOnlyList<Event> Events { get; }
    public ObservableCollection<ResultRow> Results { get; } = new();
    public DelegateCommand ReloadClockCommand { get; }
    public DelegateCommand SyncCommand { get; }
    public DelegateCommand SaveCommand { get; }
    public DelegateCommand<string> SetStatusCommand { get; }
    public DelegateCommand SavePhotoCommand { get; }

    public IReadOnlyList<Competition> Competitions
    {
        get => _competitions;
        private set => SetProperty(ref _competitions, value);
    }

    public int? SelectedCompetitionId
    {
        get => AppContext.SelectedCompetition?.CompetitionId;
        // An id that is not in Competitions, or null, clears the context's selection.
        set => AppContext.SelectedCompetition = Competitions.FirstOrDefault(x => x.CompetitionId == value);
    }

    public ResultRow? SelectedResult
    {
        get => _selectedResult;
        set => SetProperty(ref _selectedResult, value);
    }

    /// <summary>Passings of another schedule number are dropped; empty lets all through.</summary>
    public int? ScheduleNumber
    {
        get => _scheduleNumber;
        set
        {
            // Only a real change reaches the router, and the live router is updated in place
            // without being rebuilt.
            if (SetProperty(ref _scheduleNumber, value) && _router != null) _router.ScheduleNumberFilter = value;
        }
    }

    /// <summary>Added to the CNR the camera sends to find the competitor.</summary>
    public int Offset
    {
        get => _offset;
        set
        {
            // The offset is fixed when a router is created, so changing it rebuilds the router.
            if (SetProperty(ref _offset, value)) StartRouter();
        }
    }

    /// <summary>The rows' clock results belong to the timing device's clock.</summary>
    private bool HasClock() => AppContext.TimingDevice != null;

    public void OpenEvent(Event selected) => AppContext.SelectedEvent = selected;

    private void OnAppContextPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(IAppContext.SelectedEvent):
                LoadCompetitions();
                break;
            case nameof(IAppContext.SelectedCompetition):
                RaisePropertyChanged(nameof(SelectedCompetitionId));
                Activate();
                break;
            case nameof(ITimingAppContext.TimingDevice):
                // Each command's CanExecute depends on the device. Rows are reloaded because each
                // row shows the device clock's result, and the router depends on the device type.
                foreach (var command in new DelegateCommandBase[] { ReloadClockCommand, SyncCommand, SaveCommand, SetStatusCommand })
                    command.RaiseCanExecuteChanged();
                if (AppContext.SelectedCompetition != null) LoadResults(AppContext.SelectedCompetition.CompetitionId);
                StartRouter();
                break;
        }
    }

    private void LoadCompetitions()
    {
        var eventId = AppContext.SelectedEvent?.EventId;
        using var db = AppContext.GetDbContext();
        // Ordered by schedule number. SelectedCompetitionId is raised so the view re-reads the
        // selection against the new list.
        Competitions = db.Set<Competition>().Where(x => x.EventId == eventId).OrderBy(x => x.ScheduleNumber).ToList();
        RaisePropertyChanged(nameof(SelectedCompetitionId));
    }

    /// <summary>Opens the selected competition: a new activation, its rows, and a router for them.</summary>
    private void Activate()
    {
        // Rows and sources are cleared first, so passings of the previous competition cannot be
        // synced into this one. With no competition, StartRouter only disposes the old router.
        Results.Clear();
        _sources.Clear();
        var competition = AppContext.SelectedCompetition;
        if (competition == null)
        {
            StartRouter();
            return;
        }

        int finalLap;
        try
        {
            // The final lap is the competition's total lap count: with 4 laps, every synced finish
            // is stored as lap 4.
            finalLap = new EffectiveRaceDistanceProvider(AppContext).Get(competition.CompetitionId).TotalLaps;
        }
        catch (InvalidOperationException exception)
        {
            _logger.LogWarning(exception, "No distance for competition {CompetitionId}; the finish is taken as lap 1", competition.CompetitionId);
            finalLap = 1;
        }
        // A new generation starts here, so a SaveFinalEvidenceCommand built before this point
        // returns 0 from its handler and stores nothing.
        _activation.Activate(competition.CompetitionId, finalLap);
        // Set through the field to skip the setter's router update; StartRouter below gives the
        // value to the new router.
        _scheduleNumber = competition.ScheduleNumber;
        RaisePropertyChanged(nameof(ScheduleNumber));
        LoadResults(competition.CompetitionId);
        StartRouter();
    }

    private void LoadResults(int competitionId)
    {
        Results.Clear();
        // Without a device, the rows get clock id 0, and HasClock then keeps the storing commands
        // disabled.
        var clockId = AppContext.TimingDevice?.ClockId ?? 0;
        using var db = AppContext.GetDbContext();
        var results = db.Set<Result>().Include(x => x.Competitor)
            .Include(x => x.ClockResults.Select(c => c.Clock)).Include(x => x.ClockResults.Select(c => c.Photo))
            .Where(x => x.CompetitionId == competitionId).OrderBy(x => x.StartNumber).ToList();
        foreach (var result in results)
        {
            // A row shows only the clock result of the device's clock, while all of its clock
            // results feed the time comparison.
            var clockResult = result.ClockResults.FirstOrDefault(x => x.ClockId == clockId);
            var skater = (result.Competitor as IndividualCompetitor)?.Skater;
            var team = result.Competitor as TeamCompetitor;
            var row = new ResultRow
            {
                CompetitionId = competitionId, ResultId = result.ResultId, CompetitorId = result.CompetitorId,
                Cnr = result.Competitor.CNR, StartNumber = result.StartNumber, CapNumber = (result as MassStartResult)?.CapNumber,
                StartLane = (result as IndividualResult)?.StartLane ?? Lanes.Inner,
                Name = team?.Name ?? $"{skater?.FirstName} {skater?.LastName}", Country = (skater?.Country ?? team?.Country)?.Code,
                ResultTime = result.Time, ClockId = clockId, ClockResultId = clockResult?.ClockResultId ?? 0,
                ClockResultTime = clockResult?.Time, Status = clockResult?.Status, ClockResultRank = clockResult?.Rank,
                BinaryImage = clockResult?.Photo?.Photo
            };
            row.SetTimeComparison(result.ClockResults.ToList(), result.Time);
            Results.Add(row);
        }
        // The current router, if any, is switched to the new rows without being restarted.
        _router?.ReplaceParticipants(PhotoFinishParticipantLookup.Create(Results));
    }

    private void StartRouter()
    {
        // The old router is always disposed first, so at most one router listens to the device.
        _router?.Dispose();
        _router = null;
        var competition = AppContext.SelectedCompetition;
        // Only a photo-finish device gets a router; with any other device type, passings are not
        // routed.
        if (competition == null || AppContext.TimingDevice is not { DeviceType: TimingDeviceType.PhotoFinish } device) return;
        _router = BasePulseRouter.CreatePulseRouter(device, PhotoFinishParticipantLookup.Create(Results), competition.CompetitionId, Offset);
        _router.ScheduleNumberFilter = ScheduleNumber;
        // Each passing is posted to _ui and run through Run, so Results is touched on that thread
        // and a failing save is shown instead of thrown on the router's side.
        _router.PulseReceived += (_, e) => _ui.Post(_ => _ = Run(() => OnPulse(e.Pulse!)), null);
        _router.Start();
    }

    /// <summary>Every passing is stored; a matched one also shows as its row's timing time, to be synced.</summary>
    private async Task OnPulse(Pulse pulse)
    {
        var command = new SavePulseCommand(pulse.RaceNumber, pulse.CompetitionId, pulse.CompetitorId, pulse.ClockId, pulse.Type,
            pulse.RawTime, pulse.RawData, pulse.Loop);
        // The pulse is stored before any row is looked up, so passings that match no row are kept
        // too.
        await _savePulse.HandleAsync(command);
        // A passing for a competitor or competition with no row here updates nothing.
        var row = Results.FirstOrDefault(x => pulse.CompetitorId == x.CompetitorId && pulse.CompetitionId == x.CompetitionId);
        if (row == null) return;
        // Truncated to the context's lap-time precision, the same precision that Sync passes on
        // with it.
        row.TimingTime = pulse.RawTime.TruncateDecimal(AppContext.LapTimePrecision);
        // A later passing for the same row replaces the earlier source.
        _sources[row] = command;
    }

    private async Task Sync()
    {
        // ToList snapshots the rows, so the loop is not affected by Results changing during an
        // await. Only rows with a timing time that are not yet synced are sent.
        foreach (var row in Results.Where(x => x.TimingTime.HasValue && !x.IsSynced).ToList())
        {
            _sources.TryGetValue(row, out var source);
            // A row without a status is stored as Finished.
            var status = row.Status ?? ResultStatus.Finished;
            var id = await _saveFinal.HandleAsync(new SaveFinalEvidenceCommand(_activation, row.StartNumber, row.CompetitorId,
                row.ResultId, row.ClockId, status, row.TimingTime, row.BinaryImage, AppContext.LapTimePrecision, source));
            if (id == 0) continue; // opened again meanwhile: the row no longer belongs to the activation
            row.ClockResultId = id;
            // The row now shows the synced time as its clock result time.
            row.ClockResultTime = row.TimingTime;
            row.Status = status;
        }
    }

    private async Task Save()
    {
        // Every row with a clock result time, whether edited or synced, is stored first as lap
        // FinalLap and then as its clock result with the photo. A lap that already holds that
        // passage time is left as it is.
        foreach (var row in Results.Where(x => x.ClockResultTime.HasValue).ToList())
        {
            await _saveClockLap.HandleAsync(new SaveClockLapCommand(row.StartNumber, row.CompetitorId, row.CompetitionId,
                row.ClockResultTime!.Value, row.ClockId, _activation.FinalLap, AppContext.LapTimePrecision, null));
            // A row without a status is marked Finished before its clock result is stored.
            row.Status ??= ResultStatus.Finished;
            row.ClockResultId = await _saveClockResult.HandleAsync(new SaveClockResultCommand(row.ClockId, row.CompetitionId,
                row.ResultId, row.Status, row.ClockResultTime, row.BinaryImage));
        }
    }

    /// <summary>"(none)" resets the row's clock result and laps; DNF, DNS, DQ, WDR store that status.</summary>
    private async Task SetStatus(string code)
    {
        if (SelectedResult is not { } row) return;
        // The reset first removes the laps, then stores the clock result with no status, time or
        // photo. Because SetPhoto ignores null, a stored photo stays in the database.
        if (code == "(none)")
        {
            await _clearClockLaps.HandleAsync(new ClearClockLapsCommand(row.ClockId, row.CompetitionId, row.CompetitorId));
            await _saveClockResult.HandleAsync(new SaveClockResultCommand(row.ClockId, row.CompetitionId, row.ResultId, null, null, null));
            row.ResetClockResult();
            return;
        }

        // The code is applied through StatusString, and the row's resulting Status is what gets
        // stored; the time stays as shown.
        row.StatusString = code;
        row.ClockResultId = await _saveTerminal.HandleAsync(new SaveTerminalEvidenceCommand(row.ClockId, row.CompetitionId,
            row.ResultId, row.CompetitorId, row.Status, row.ClockResultTime));
    }

    private void SavePhoto()
    {
        if (SelectedResult is not { HasFinishPhoto: true } row) return;
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = Strings.SavePhotoFileDialog_Title, FileName = $"{row.StartNumber}.jpg", Filter = "JPEG|*.jpg|*.*|*.*"
        };
        if (dialog.ShowDialog() != true) return;
        // The stored photo bytes are written unchanged.
        File.WriteAllBytes(dialog.FileName, row.BinaryImage);
        MessageBox.Show(Strings.SavePhotoCompleteText, Strings.SavePhotoCompleteTitle);
    }

    private void ReloadClock() => _ = Run(() =>
    {
        // Runs only after HasClock allowed the command, when TimingDevice was set.
        AppContext.LoadTimingDevice(AppContext.TimingDevice.ClockId);
        return Task.CompletedTask;
    });

    /// <summary>A failing store or device is logged and shown; the window stays usable.</summary>
    private async Task Run(Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (Exception exception)
        {
            // The exception is logged and its message shown, and nothing is rethrown, so the
            // command that started it ends quietly.
            _logger.LogError(exception, "Photo-finish action failed");
            MessageBox.Show(exception.Message, Strings.PhotoFinishMain_Title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    public void Dispose()
    {
        // Unsubscribing stops the context from calling into this view model after the window
        // closes, and disposing the router stops it listening to the device.
        AppContext.PropertyChanged -= OnAppContextPropertyChanged;
        _router?.Dispose();
        _router = null;
    }
}
