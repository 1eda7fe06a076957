/*
 * Keeps editable text copies of the Venus output destination and writes a validated VenusSettings
 * to the app context when ApplyCommand runs. The ports are held as strings, so any typed text can
 * be bound. Apply parses both ports before building the settings and checking IsValid. Nothing
 * reaches the context until that check passes.
 */
using System.Resources;
using Prism.Commands;
using FenraTor.Infrastructure;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.Scoreboard.Interfaces;
using FenraTor.Scoreboard.Models;
using FenraTor.Scoreboard.Resources.I18N;
using FenraTor.Scoreboard.Services.Venus;

namespace FenraTor.Scoreboard.ViewModels;

public sealed class VenusOptionsViewModel : ViewModel, ITabViewModel
{
    private readonly IScoreboardAppContext _context;
    private readonly ResourceManager _resources = new(typeof(Strings));
    private bool _enabled;
    private string _ipAddress;
    private string _mainPort;
    private string _timingPort;
    private string _validationMessage;

    /// <summary>
    /// The output service may be null; Apply refreshes it only through a null-conditional call.
    /// </summary>
    public VenusOptionsViewModel(IScoreboardAppContext context, VenusOutputService output = null)
    {
        _context = context;
        Output = output;
        var settings = context.VenusSettings;
        _enabled = settings.Enabled;
        _ipAddress = settings.IpAddress;
        // The stored integer ports are turned into text for editing and parsed back in Apply.
        _mainPort = settings.MainPort.ToString();
        _timingPort = settings.TimingPort.ToString();
        ApplyCommand = new DelegateCommand(Apply);
    }

    public string Header => "Venus";
    public VenusOutputService Output { get; }
    public DelegateCommand ApplyCommand { get; }
    public bool Enabled { get => _enabled; set => SetProperty(ref _enabled, value); }
    public string IpAddress { get => _ipAddress; set => SetProperty(ref _ipAddress, value); }
    public string MainPort { get => _mainPort; set => SetProperty(ref _mainPort, value); }
    public string TimingPort { get => _timingPort; set => SetProperty(ref _timingPort, value); }
    public string ValidationMessage { get => _validationMessage; private set => SetProperty(ref _validationMessage, value); }

    private void Apply()
    {
        // The checks short-circuit: a port that fails to parse skips building the settings, and
        // otherwise IsValid decides. For example, "70000" parses but fails IsValid.
        if (!(int.TryParse(MainPort, out var mainPort)
              && int.TryParse(TimingPort, out var timingPort)
              && new VenusSettings(Enabled, IpAddress?.Trim(), mainPort, timingPort).IsValid))
        {
            ValidationMessage = _resources.GetString("VenusInvalidDestination") ?? "Enter a valid IP address and ports between 1 and 65535.";
            return;
        }
        // Past the check both ports are definitely assigned, so the stored settings are rebuilt
        // from the parsed values and the trimmed address.
        var settings = new VenusSettings(Enabled, IpAddress.Trim(), mainPort, timingPort);
        // Applying unchanged values still refreshes the output service explicitly.
        var unchanged = _context.VenusSettings == settings;
        _context.VenusSettings = settings;
        if (unchanged) Output?.Refresh();
        // Clears any earlier error after a successful apply.
        ValidationMessage = "";
    }
}
