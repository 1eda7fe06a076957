/*
 * Holds an editable copy of the D-Line serial settings for an options tab and writes it back to
 * the app context only when the Apply command validates it. The constructor copies each field of
 * the context's DLineSettings into private fields. Edits made through the bindable properties
 * therefore stay local until Apply runs. Apply builds a new DLineSettings from those fields. If
 * the result is invalid, it shows a localized message and leaves the context untouched. Otherwise
 * it stores the result, and it also calls the optional refresh callback when the stored value
 * already equalled the new one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;
using Prism.Commands;
using FenraTor.Infrastructure;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.Scoreboard.Interfaces;
using FenraTor.Scoreboard.Models;
using FenraTor.Scoreboard.Resources.I18N;

namespace FenraTor.Scoreboard.ViewModels;

public sealed class DLineOptionsViewModel : ViewModel, ITabViewModel
{
    private readonly IScoreboardAppContext _context;
    private readonly Action _refresh;
    private bool _enabled;
    private bool _quartetEnabled;
    private bool _runningTenths;
    private string _portName;
    private string _validationMessage;
    private int _baudRate;
    private int _whiteAddress;
    private int _redAddress;
    private int _yellowAddress;
    private int _blueAddress;

    /// <summary>
    /// The fixed set of baud rates offered for selection.
    /// </summary>
    public int[] BaudRates { get; } = { 2400, 4800, 9600, 19200 };
    /// <summary>
    /// Board addresses 1 to 10, each paired with a label of the two-digit number and a letter
    /// counted from A; for n = 3 the label is "03 (C)".
    /// </summary>
    public KeyValuePair<int, string>[] AddressChoices { get; } = Enumerable.Range(1, 10)
        .Select(n => new KeyValuePair<int, string>(n, $"{n:00} ({(char)('A' + n - 1)})")).ToArray();

    /// <summary>
    /// The refresh callback may be null; Apply only invokes it through a null-conditional call.
    /// </summary>
    public DLineOptionsViewModel(IScoreboardAppContext context, Action refresh = null)
    {
        _context = context;
        _refresh = refresh;
        var settings = context.DLineSettings;
        _enabled = settings.Enabled;
        _portName = settings.PortName;
        _baudRate = settings.BaudRate;
        _whiteAddress = settings.WhiteAddress;
        _redAddress = settings.RedAddress;
        _quartetEnabled = settings.QuartetEnabled;
        _yellowAddress = settings.YellowAddress;
        _blueAddress = settings.BlueAddress;
        _runningTenths = settings.RunningTenths;
        // Merges the ports the system reports now with the saved port, so a saved port that is
        // currently absent still appears. Empty names are dropped, names differing only in case
        // collapse to one, and the list is sorted.
        PortNames = SerialPort.GetPortNames().Append(settings.PortName)
            .Where(p => !string.IsNullOrEmpty(p)).Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(p => p).ToArray();
        ApplyCommand = new DelegateCommand(Apply);
    }

    public string Header => "D-Line";
    public string[] PortNames { get; }
    public DelegateCommand ApplyCommand { get; }
    public bool Enabled { get => _enabled; set => SetProperty(ref _enabled, value); }
    public string PortName { get => _portName; set => SetProperty(ref _portName, value); }
    public int BaudRate { get => _baudRate; set => SetProperty(ref _baudRate, value); }
    public int WhiteAddress { get => _whiteAddress; set => SetProperty(ref _whiteAddress, value); }
    public int RedAddress { get => _redAddress; set => SetProperty(ref _redAddress, value); }
    public bool QuartetEnabled { get => _quartetEnabled; set => SetProperty(ref _quartetEnabled, value); }
    public int YellowAddress { get => _yellowAddress; set => SetProperty(ref _yellowAddress, value); }
    public int BlueAddress { get => _blueAddress; set => SetProperty(ref _blueAddress, value); }
    public bool RunningTenths { get => _runningTenths; set => SetProperty(ref _runningTenths, value); }
    public string ValidationMessage { get => _validationMessage; private set => SetProperty(ref _validationMessage, value); }

    private void Apply()
    {
        // The port name is trimmed and null becomes an empty string, so validation never sees a
        // null port.
        var settings = new DLineSettings(Enabled, PortName?.Trim() ?? "", BaudRate, WhiteAddress, RedAddress, QuartetEnabled, YellowAddress, BlueAddress, RunningTenths);
        if (!settings.IsValid)
        {
            // The text is looked up on every failure, with the English fallback used when the
            // lookup returns null; the context keeps its previous settings.
            ValidationMessage = new System.Resources.ResourceManager(typeof(Strings)).GetString("DLineInvalidConfiguration") ?? "Select a valid COM port, baud rate and distinct board addresses from 01 to 10.";
            return;
        }
        // Equality is checked before assigning. Pressing Apply with identical values still reaches
        // the output through the refresh callback.
        var unchanged = _context.DLineSettings == settings;
        _context.DLineSettings = settings;
        if (unchanged) _refresh?.Invoke();
        // Clears any earlier error after a successful apply.
        ValidationMessage = "";
    }
}
