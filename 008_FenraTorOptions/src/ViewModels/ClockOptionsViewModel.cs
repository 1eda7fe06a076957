// The clock tab of the options dialog - the clocks (DAL Clock
// rows), their devices' settings dialogs, and which one runs as the timing device.
using System.Collections.ObjectModel;
using System.Resources;
using Prism.Commands;
using Prism.Services.Dialogs;
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.Options.Resources.I18N;
using FenraTor.Options.ViewModels.Support;
using FenraTor.Port.Abstract;
using Microsoft.Extensions.Logging;
using MessageBoxImage = FenraTor.Infrastructure.Controls.MessageBox.MessageBoxImage;

namespace FenraTor.Options.ViewModels;

/// <summary>
/// Add makes a device of the chosen kind and opens its dialog; OK stores the device's Serialize() in a
/// new Clock row. Edit opens the dialog on the row's device - the running one when the row is the
/// loaded clock - and writes it back on OK. Copy stores a DeepCopy of the row's device in a new row.
/// </summary>
public class ClockOptionsViewModel : ViewModel, ITabViewModel
{
    private readonly ITimingAppContext _appContext;
    private readonly IDialogService _dialogService;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger _logger;
    /// <summary>
    /// Looks up display texts by key at run time; a missing key gives null, which the callers below
    /// replace with a fallback.
    /// </summary>
    private readonly ResourceManager _rm = new(typeof(Strings));
    private Clock _selectedClock;
    private ClockDevice _selectedDevice;

    public ClockOptionsViewModel(ITimingAppContext appContext, IDialogService dialogService, ILoggerFactory loggerFactory)
    {
        _appContext = appContext;
        _dialogService = dialogService;
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<ClockOptionsViewModel>();
        // Only device kinds whose choice the app context offers are listed. Each one is shown
        // under its "ClockChoice_<choice>" resource text, or under the enum name when that text is
        // missing.
        DeviceChoices = ClockDevices.All.Where(x => appContext.ClockChoices.Contains(x.Choice))
            .ToDictionary(x => x, x => _rm.GetString("ClockChoice_" + x.Choice) ?? x.Choice.ToString());
        // ObservesProperty re-checks the condition on each change of the observed property, so Add
        // stays disabled until a device kind is picked.
        AddCommand = new DelegateCommand(Add, () => SelectedDevice != null).ObservesProperty(() => SelectedDevice);
        // Edit, Copy, Delete and Load all act on SelectedClock, so they share one condition and
        // stay disabled while no row is selected.
        EditCommand = new DelegateCommand(Edit, HasSelection).ObservesProperty(() => SelectedClock);
        CopyCommand = new DelegateCommand(Copy, HasSelection).ObservesProperty(() => SelectedClock);
        DeleteCommand = new DelegateCommand(Delete, HasSelection).ObservesProperty(() => SelectedClock);
        LoadCommand = new DelegateCommand(Load, HasSelection).ObservesProperty(() => SelectedClock);
        // Fills the list at construction; Store and Delete refill it after each change.
        ReloadClocks();
    }

    public string Header => _rm.GetString("ClockOptionsUserControl_Title");
    public ObservableCollection<Clock> Clocks { get; } = new();
    public Clock SelectedClock { get => _selectedClock; set => SetProperty(ref _selectedClock, value); }
    public Dictionary<ClockDevice, string> DeviceChoices { get; }
    public ClockDevice SelectedDevice { get => _selectedDevice; set => SetProperty(ref _selectedDevice, value); }
    public DelegateCommand AddCommand { get; }
    public DelegateCommand EditCommand { get; }
    public DelegateCommand CopyCommand { get; }
    public DelegateCommand DeleteCommand { get; }
    public DelegateCommand LoadCommand { get; }

    /// <summary>The name of the running timing device.</summary>
    public string LoadedDevice => _appContext.TimingDevice?.Name;

    /// <summary>Only 007's context has a master clock; elsewhere this stays false.</summary>
    public bool IsMasterClock
    {
        // A context that is not an IFenraTorContext has no master clock, so the getter reports
        // false.
        get => (_appContext as IFenraTorContext)?.IsMasterClock ?? false;
        set
        {
            // The setter ignores other context kinds and unchanged values, so PropertyChanged
            // fires only on a real change.
            if (_appContext is not IFenraTorContext context || context.IsMasterClock == value) return;
            context.IsMasterClock = value;
            RaisePropertyChanged();
        }
    }

    public bool LogTimingEventEnabled
    {
        get => _appContext.LogTimingEventEnabled;
        set
        {
            if (_appContext.LogTimingEventEnabled == value) return;
            _appContext.LogTimingEventEnabled = value;
            RaisePropertyChanged();
        }
    }

    private bool HasSelection() => SelectedClock != null;

    private void ReloadClocks()
    {
        // Each reload opens its own database context and disposes it once the rows are copied into
        // Clocks.
        using var db = _appContext.GetDbContext();
        Clocks.Clear();
        // Rows are sorted by Priority and then by ClockId, so rows with equal priority keep a
        // fixed order, for example ids 3 and 7 at priority 1 always show as 3 then 7.
        Clocks.AddRange(db.Set<Clock>().OrderBy(x => x.Priority).ThenBy(x => x.ClockId).ToList());
    }

    private void Add()
    {
        // The new row is not stored yet; it keeps ClockId 0 until Store adds it, and only after
        // the dialog closes with OK.
        var device = SelectedDevice.Create(_loggerFactory);
        // The new row is named after the kind's display text, and its ClockType comes from the
        // device's own DeviceType.
        var clock = new Clock { Name = DeviceChoices[SelectedDevice], ClockType = ToClockType(device.DeviceType) };
        ShowSettings(SelectedDevice, device, clock);
    }

    private void Edit()
    {
        var clock = SelectedClock;
        ITimingDevice device = null;
        try
        {
            // DeviceOf can throw on a row it cannot read. The error is logged, device stays null,
            // and the user sees the failure notice below.
            device = DeviceOf(clock);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Could not read the timing device of clock {ClockId}", clock.ClockId);
        }
        // When a dialog exists for this device and port, ShowSettings both shows it and disposes
        // the device, so nothing is left here.
        if (device != null && ClockDevices.For(device) is { } kind)
        {
            ShowSettings(kind, device, clock);
            return;
        }
        // Without a dialog, a device built from the row is disposed here, but the running device
        // is kept alive.
        if (device != null && !ReferenceEquals(device, _appContext.TimingDevice)) device.Dispose();
        _dialogService.ShowNotification(_rm.GetString("UnableToLoadClock_Message"), _rm.GetString("Failure"), MessageBoxImage.Error);
    }

    /// <summary>The loaded device when the clock is the running one, else one built from the row.</summary>
    private ITimingDevice DeviceOf(Clock clock)
    {
        // The running device is handed to the dialog itself, so edits apply to the live device
        // rather than to a copy.
        if (_appContext.TimingDevice is { } running && running.ClockId == clock.ClockId) return running;
        var device = ClockDevices.Deserialize(clock.TimingDevice, _loggerFactory);
        // The device gets the row's id and priority, so Store writes back into this row and keeps
        // its priority unless the dialog changes it.
        device.ClockId = clock.ClockId;
        device.Priority = clock.Priority;
        return device;
    }

    private void ShowSettings(ClockDevice kind, ITimingDevice device, Clock clock)
    {
        // The dialog title is the "<View>_Title" resource text, else the kind's display text, else
        // the enum name.
        var parameters = new DialogParameters
        {
            { "title", _rm.GetString(kind.View + "_Title") ?? DeviceChoices.GetValueOrDefault(kind, kind.Choice.ToString()) },
            { "timingDevice", device }
        };
        _dialogService.ShowDialog(kind.View, parameters, result =>
        {
            // Only OK stores the device. Any other result leaves the database row as it was.
            if (result.Result == ButtonResult.OK) Store(clock, device);
        });
        // A device built only for the dialog may have been started by its Save.
        if (!ReferenceEquals(device, _appContext.TimingDevice)) device.Dispose();
    }

    private void Store(Clock clock, ITimingDevice device)
    {
        using (var db = _appContext.GetDbContext())
        {
            // ClockId 0 marks a row made by Add or Copy, which is added as new; any other id loads
            // the stored row to update.
            var row = clock.ClockId == 0 ? db.Set<Clock>().Add(clock) : db.Set<Clock>().Find(clock.ClockId);
            row.Priority = device.Priority;
            // The JSON stored here is what Deserialize reads back for Edit, Copy and loading.
            row.TimingDevice = device.Serialize().ToString();
            db.SaveChanges();
        }
        ReloadClocks();
    }

    private void Copy()
    {
        var clock = SelectedClock;
        try
        {
            // The copy is always built from the stored JSON, even for the running clock, and then
            // deep-copied, so it shares no state with another device.
            var copy = ClockDevices.Deserialize(clock.TimingDevice, _loggerFactory).DeepCopy();
            copy.Priority = clock.Priority;
            // The new Clock has ClockId 0, so Store adds it as a separate row under the same name
            // and type.
            Store(new Clock { Name = clock.Name, ClockType = clock.ClockType }, copy);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Could not copy clock {ClockId}", clock.ClockId);
            _dialogService.ShowNotification(_rm.GetString("ProblemWhileCopyClock_Message"), _rm.GetString("Failure"), MessageBoxImage.Error);
        }
    }

    private void Delete()
    {
        var clock = SelectedClock;
        _dialogService.ShowConfirmation(_rm.GetString("DeleteConfirmation_Message"), _rm.GetString("DeleteConfirmation_Title"),
            MessageBoxImage.Question, result =>
            {
                // Any answer other than Yes leaves the row in place.
                if (result.Result != ButtonResult.Yes) return;
                using (var db = _appContext.GetDbContext())
                {
                    // The row is looked up again by id in a fresh context, because the entity in
                    // Clocks belongs to a context that is already disposed.
                    db.Set<Clock>().Remove(db.Set<Clock>().Find(clock.ClockId));
                    db.SaveChanges();
                }
                ReloadClocks();
            });
    }

    /// <summary>Makes the selected clock the running timing device.</summary>
    private void Load()
    {
        try
        {
            _appContext.LoadTimingDevice(SelectedClock.ClockId);
        }
        catch (Exception exception)
        {
            // A failed load is logged and reported, but the method then continues.
            _logger.LogError(exception, "Could not load clock {ClockId}", SelectedClock.ClockId);
            _dialogService.ShowNotification(_rm.GetString("UnableToLoadClock_Message"), _rm.GetString("Failure"), MessageBoxImage.Error);
        }
        // Raised after success and after failure alike, so the label reads whatever device the
        // context holds now.
        RaisePropertyChanged(nameof(LoadedDevice));
    }

    /// <summary>
    /// Device types not listed here become Manual.
    /// </summary>
    private static ClockTypes ToClockType(TimingDeviceType type) => type switch
    {
        TimingDeviceType.Optical => ClockTypes.Optical,
        TimingDeviceType.Transponder => ClockTypes.Transponder,
        TimingDeviceType.PhotoFinish => ClockTypes.Photofinish,
        TimingDeviceType.Competition => ClockTypes.Competition,
        _ => ClockTypes.Manual
    };
}
