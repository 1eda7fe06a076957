// The general tab of the options dialog (007's settings in
// IFenraTorContext).
using System.ComponentModel;
using System.Globalization;
using System.Net;
using System.Reflection;
using System.Resources;
using System.Runtime.CompilerServices;
using Prism.Commands;
using Prism.Services.Dialogs;
using FenraTor.Infrastructure;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.Options.Resources.I18N;
using FenraTor.Port.Concrete.IO;
using FenraTor.Port.Concrete.Protocols.Scg;
using Microsoft.Extensions.Logging;

namespace FenraTor.Options.ViewModels;

/// <summary>Every property reads and writes the context at once; the context saves its settings itself.</summary>
public class GeneralOptionsViewModel : ViewModel, ITabViewModel
{
    private readonly IFenraTorContext _appContext;
    private readonly IDialogService _dialogService;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ResourceManager _rm = new(typeof(Strings));

    public GeneralOptionsViewModel(IFenraTorContext appContext, IDialogService dialogService, ILoggerFactory loggerFactory)
    {
        _appContext = appContext;
        _dialogService = dialogService;
        _loggerFactory = loggerFactory;
        BrowseOutputFolderCommand = new DelegateCommand(() =>
        {
            if (_dialogService.OpenDirectoryDialog(_rm.GetString("BrowseFolderDialog_Description"), OutputFolder, true) is { } folder)
                OutputFolder = folder;
        });
    }

    public string Header => _rm.GetString("GeneralSettingsUserControl_Title");

    /// <summary>Each language with its own name (the Description), English by its enum name.</summary>
    public Dictionary<Languages, string> LanguageChoices { get; } = Enum.GetValues<Languages>().ToDictionary(x => x,
        x => typeof(Languages).GetField(x.ToString())!.GetCustomAttribute<DescriptionAttribute>()?.Description ?? x.ToString());

    public Languages Language
    {
        get => _appContext.CultureInfo?.TwoLetterISOLanguageName switch { "nl" => Languages.Dutch, "ru" => Languages.Russian, _ => Languages.English };
        set => Set(Language, value, x => _appContext.CultureInfo = CultureInfo.GetCultureInfo(
            x switch { Languages.Dutch => "nl-NL", Languages.Russian => "ru-RU", _ => "en-US" }));
    }

    public ApplicationTheme[] ThemeChoices { get; } = Enum.GetValues<ApplicationTheme>();
    public ApplicationTheme Theme { get => _appContext.Theme; set => Set(Theme, value, x => _appContext.Theme = x); }

    /// <summary>Decimals shown in lap times.</summary>
    public int[] LapTimePrecisionChoices { get; } = [1, 2, 3];
    public int LapTimePrecision { get => _appContext.LapTimePrecision; set => Set(LapTimePrecision, value, x => _appContext.LapTimePrecision = x); }

    public string OutputFolder { get => _appContext.OutputFolder; set => Set(OutputFolder, value, x => _appContext.OutputFolder = x); }
    public DelegateCommand BrowseOutputFolderCommand { get; }

    public bool PassingSoundEffect { get => _appContext.PassingSoundEffect; set => Set(PassingSoundEffect, value, x => _appContext.PassingSoundEffect = x); }
    public bool StartSoundEffect { get => _appContext.StartSoundEffect; set => Set(StartSoundEffect, value, x => _appContext.StartSoundEffect = x); }
    public bool FinalLapSoundEffect { get => _appContext.FinalLapSoundEffect; set => Set(FinalLapSoundEffect, value, x => _appContext.FinalLapSoundEffect = x); }

    public int TransponderIndicatorTimeOut
    {
        get => _appContext.TransponderIndicatorTimeOut;
        set => Set(TransponderIndicatorTimeOut, value, x => _appContext.TransponderIndicatorTimeOut = x);
    }

    /// <summary>Seconds after the ready signal until the photo receiver switches to the video screen; empty: never.</summary>
    public int? AutoSwitchTimer { get => _appContext.AutoSwitchTimer; set => Set(AutoSwitchTimer, value, x => _appContext.AutoSwitchTimer = x); }

    /// <summary>
    /// The UDP port the application clock sends to, where the scoreboards listen; empty turns it off. It
    /// broadcasts, unless the clock restored from the settings names another address, which is kept.
    /// The clock sends from a port the system chooses, so a scoreboard on this PC can bind the entered one.
    /// A new port replaces the running clock (disposed first) and starts.
    /// </summary>
    public string ApplicationInterfacePort
    {
        get => (_appContext.ApplicationClock?.Port as UdpClientPort)?.RemotePort.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        set
        {
            int? port = int.TryParse(value, out var number) ? number : null;
            if (!string.IsNullOrWhiteSpace(value) && port == null) return;
            if (port != null && (_appContext.ApplicationClock?.Port as UdpClientPort)?.RemotePort == port) return;
            var address = (_appContext.ApplicationClock?.Port as UdpClientPort)?.RemoteAddress is { Length: > 0 } saved ? saved : IPAddress.Broadcast.ToString();
            _appContext.ApplicationClock?.Dispose();
            _appContext.ApplicationClock = null;
            if (port != null)
            {
                var clock = new ScgSkatingClock(_loggerFactory, new UdpClientPort(_loggerFactory, 0, address, port.Value));
                clock.Initialize();
                _appContext.ApplicationClock = clock;
            }
            RaisePropertyChanged();
        }
    }

    private void Set<T>(T current, T value, Action<T> write, [CallerMemberName] string propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(current, value)) return;
        write(value);
        RaisePropertyChanged(propertyName);
    }
}
