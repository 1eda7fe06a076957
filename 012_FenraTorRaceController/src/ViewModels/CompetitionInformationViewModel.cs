/*
 * Turns the current competition snapshot into display strings for a view, with a dash for any
 * missing value. The snapshot is read from the provider at construction and again on each Changed
 * event. That event and a culture change on the app context both raise a change for all
 * properties, so labels, times and numbers are reformatted together. The edit command opens the
 * condition editor for the snapshot's event and competition. Dispose detaches both handlers and
 * disables the command.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using Prism.Commands;
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure;
using FenraTor.Infrastructure.CompetitionInformation;
using FenraTor.Infrastructure.Extensions;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.RaceController.Resources.I18N;

namespace FenraTor.RaceController.ViewModels;

public sealed class CompetitionInformationViewModel : ViewModel, IDisposable
{
    private readonly ICompetitionInformationProvider _provider;
    private readonly IConditionEditorLauncher _launcher;
    private readonly IAppContext _context;
    private CompetitionInformationSnapshot? _snapshot;
    private bool _disposed;

    public CompetitionInformationViewModel(ICompetitionInformationProvider provider, IConditionEditorLauncher launcher, IAppContext context)
    {
        _provider = provider ?? throw new ArgumentNullException(nameof(provider));
        _launcher = launcher ?? throw new ArgumentNullException(nameof(launcher));
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _snapshot = provider.Current;
        // Editing needs an undisposed view-model and a snapshot whose event and competition ids
        // are both positive.
        EditConditionsCommand = new DelegateCommand(
            EditConditions,
            () => !_disposed && _snapshot is not null && _snapshot.EventId > 0 && _snapshot.CompetitionId > 0);
        _provider.Changed += OnChanged;
        _context.PropertyChanged += OnContextChanged;
    }

    private CultureInfo Culture => _context.CultureInfo ?? CultureInfo.CurrentCulture;
    public CompetitionInformationSnapshot? Snapshot => _snapshot;
    public string TrackName => Text(_snapshot?.TrackName);
    public string TrackPlace => Text(_snapshot?.TrackPlace);
    /// <summary>
    /// Null when the snapshot has no country code, which makes CountryName a dash.
    /// </summary>
    public Country? Country => string.IsNullOrWhiteSpace(_snapshot?.CountryCode) ? null : new Country(_snapshot.CountryCode);
    public string CountryName => Text(Country?.ToString(Culture.Name));
    public string EventName => Text(_snapshot?.EventName);
    public string CompetitionName => Text(_snapshot?.CompetitionName);
    public string RefereeName => Text(_snapshot?.RefereeName);
    public string StarterName => Text(_snapshot?.StarterName);
    /// <summary>
    /// "t" is the culture's short time pattern; End is optional and shows a dash when it is not
    /// set.
    /// </summary>
    public string Start => _snapshot?.Start.ToString("t", Culture) ?? "—";
    public string End => _snapshot?.End?.ToString("t", Culture) ?? "—";
    public string AirTemperature => Metric(_snapshot?.AirTemperature, " °C");
    public string IceTemperature => Metric(_snapshot?.IceTemperature, " °C");
    public string Humidity => Metric(_snapshot?.Humidity, " %");
    public string WorldRecord => _snapshot?.WorldRecord?.ToDisplayTime() ?? "—";
    public string TrackRecord => _snapshot?.TrackRecord?.ToDisplayTime() ?? "—";
    public bool ShowRecords => _snapshot is not null && _snapshot.DistanceType != DistanceType.TeamRelay;
    public DelegateCommand EditConditionsCommand { get; }
    public string CompetitionLabel => Label("Competition");
    public string ConditionsLabel => Label("Conditions");
    public string EditConditionsLabel => Label("EditConditions");
    /// <summary>
    /// Uses the CompetitionStart label when the snapshot marks its start as a fallback.
    /// </summary>
    public string StartLabel => Label(_snapshot?.IsStartFallback == true ? "CompetitionStart" : "Start");
    public string EndLabel => Label("End");
    public string IceLabel => Label("Ice");
    public string AirLabel => Label("Air");
    public string HumidityLabel => Label("Humidity");
    public string RefereeLabel => Label("Referee");
    public string StarterLabel => Label("Starter");
    public string WorldRecordLabel => Label("WorldRecord");
    public string TrackRecordLabel => Label("TrackRecord");

    /// <summary>
    /// Keys are prefixed, so Start looks up CompetitionInformationStart in the current culture; a
    /// key with no resource yields null.
    /// </summary>
    private string Label(string key) => Strings.ResourceManager.GetString("CompetitionInformation" + key, Culture);
    private static string Text(string? value) => string.IsNullOrWhiteSpace(value) ? "—" : value;
    /// <summary>
    /// Shows at most one decimal and drops a trailing zero: 21.47 gives "21.5 °C" and 65.0 gives
    /// "65 %".
    /// </summary>
    private string Metric(decimal? value, string unit) => value is null ? "—" : value.Value.ToString("0.#", Culture) + unit;

    private void EditConditions()
    {
        // Reads the field once so both ids come from one snapshot. CanExecute is rechecked because
        // Execute can be called without it.
        var snapshot = _snapshot;
        if (snapshot is not null && EditConditionsCommand.CanExecute()) _launcher.Open(snapshot.EventId, snapshot.CompetitionId);
    }

    private void OnChanged(object? sender, EventArgs e)
    {
        if (_disposed) return;
        _snapshot = _provider.Current;
        // An empty name tells bindings that every property changed, since all of them derive from
        // the snapshot.
        RaisePropertyChanged(string.Empty);
        EditConditionsCommand.RaiseCanExecuteChanged();
    }

    private void OnContextChanged(object? sender, PropertyChangedEventArgs e)
    {
        // nameof yields "CultureInfo" here; changes to other context properties are ignored.
        if (!_disposed && (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == nameof(_context.CultureInfo))) RaisePropertyChanged(string.Empty);
    }

    public void Dispose()
    {
        // Repeat calls return early. The final RaiseCanExecuteChanged lets bound controls see the
        // command disabled through _disposed.
        if (_disposed) return;
        _disposed = true;
        _provider.Changed -= OnChanged;
        _context.PropertyChanged -= OnContextChanged;
        EditConditionsCommand.RaiseCanExecuteChanged();
    }
}
