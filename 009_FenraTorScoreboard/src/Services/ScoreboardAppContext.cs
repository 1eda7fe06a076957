/*
 * Holds the scoreboard's persisted settings on top of the shared application context and writes
 * them back whenever one changes. Each setter stores its field, calls Save and raises a change
 * notification. PreSave writes every value into the settings object under a fixed key, and
 * LoadAppSettings reads the same keys back into the fields without going through the setters. The
 * scoreboard controller and application clock are stored as nested JSON and rebuilt on load. The
 * selected championship is stored only as its id and looked up again in the database.
 */
using System;
using System.Windows.Media;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Prism.Mvvm;
using Sentry;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure.Services;
using FenraTor.Port.Abstract;
using FenraTor.Scoreboard.Interfaces;
using FenraTor.Scoreboard.Models;
using FenraTor.Scoreboard.ViewModels.Scoreboard;
using AppContext = FenraTor.Infrastructure.Services.AppContext;

namespace FenraTor.Scoreboard.Services;

public class ScoreboardAppContext(IDbContext dbContext, ILoggerFactory loggerFactory, string? settingsFilePath = null)
    : AppContext(dbContext, loggerFactory, settingsFilePath), IScoreboardAppContext
{
    private IApplicationClock? _applicationClock;
    private DLineSettings? _dLineSettings;
    private bool _liveResultsEnabled;
    private bool _previewEnabled;

    private IScoreboardController? _scoreboardController;

    protected Championship? _selectedChampionship;
    private int _showPassingTime;
    private TimingDisplaySettings? _timingDisplaySettings;
    private VenusSettings? _venusSettings;

    /// <summary>
    /// Reading never returns null, because an unset field falls back to DLineSettings.Default. On
    /// set, null is turned into the default before the comparison, so assigning null while the
    /// default is in effect returns without saving.
    /// </summary>
    public DLineSettings DLineSettings
    {
        get => _dLineSettings ?? DLineSettings.Default;
        set
        {
            value ??= DLineSettings.Default;
            if (value == DLineSettings) return;
            _dLineSettings = value;
            Save();
            RaisePropertyChanged();
        }
    }

    public TimingDisplaySettings TimingDisplaySettings
    {
        get => _timingDisplaySettings ?? TimingDisplaySettings.Default;
        set
        {
            value ??= TimingDisplaySettings.Default;
            if (value == TimingDisplaySettings) return;
            _timingDisplaySettings = value;
            Save();
            RaisePropertyChanged();
        }
    }

    /// <summary>
    /// Here the comparison runs before null is replaced, so null is turned into
    /// VenusSettings.Default only when it is stored.
    /// </summary>
    public VenusSettings VenusSettings
    {
        get => _venusSettings ?? VenusSettings.Default;
        set
        {
            if (value == VenusSettings) return;
            _venusSettings = value ?? VenusSettings.Default;
            Save();
            RaisePropertyChanged();
        }
    }

    /// <summary>
    /// Builds a new FontFamily on every access from a pack URI base and a resource path whose
    /// fragment names the font family inside the font file.
    /// </summary>
    public static FontFamily UbuntuCondensedUri => new(new Uri("pack://application:,,,/ReferencedAssembly;component/"),
        "/Resources/Fonts/#Ubuntu Condensed");

    public bool LiveResultsEnabled
    {
        get => _liveResultsEnabled;
        set
        {
            if (_liveResultsEnabled == value) return;
            _liveResultsEnabled = value;
            Save();
            RaisePropertyChanged();
        }
    }

    /// <summary>
    /// PreviewEnabled, PassingDisplayTime and SelectedChampionship have no equality check, so
    /// assigning the current value still saves and raises a notification.
    /// </summary>
    public bool PreviewEnabled
    {
        get => _previewEnabled;
        set
        {
            _previewEnabled = value;
            Save();
            RaisePropertyChanged();
        }
    }

    public int PassingDisplayTime
    {
        get => _showPassingTime;
        set
        {
            _showPassingTime = value;
            Save();
            RaisePropertyChanged();
        }
    }

    public virtual Championship? SelectedChampionship
    {
        get => _selectedChampionship;
        set
        {
            _selectedChampionship = value;
            Save();
            RaisePropertyChanged();
        }
    }

    public IApplicationClock? ApplicationClock
    {
        get => _applicationClock;
        set
        {
            SetProperty(ref _applicationClock, value);
            Save();
            RaisePropertyChanged();
        }
    }

    public IScoreboardController? ScoreboardController
    {
        get => _scoreboardController;
        set
        {
            // A controller set from outside (a fresh one at startup) persists its changes through
            // this context, as a restored one does.
            if (SetProperty(ref _scoreboardController, value) && value != null) value.OnSave += (_, _) => Save();
        }
    }

    /// <summary>
    /// Writes each value under the key LoadAppSettings reads back. JObject.Add throws if a name is
    /// already present, so the incoming object must not already contain these keys. The
    /// championship is stored as its id, or 0 when none is selected.
    /// </summary>
    protected override void PreSave(JObject settings)
    {
        settings.Add("TimingDisplay", TimingDisplaySettings.ToJson());
        settings.Add("Venus", JObject.FromObject(VenusSettings));
        settings.Add("DLine", JObject.FromObject(DLineSettings));
        settings.Add("Scoreboard", _scoreboardController?.Serialize());
        settings.Add("ApplicationClock", ApplicationClock?.Serialize());
        settings.Add("SelectedChampionship", JToken.FromObject(SelectedChampionship?.ChampionshipId ?? 0));
        settings.Add("LiveResultsEnabled", LiveResultsEnabled);
        settings.Add("PreviewEnabled", JToken.FromObject(PreviewEnabled));
        settings.Add("PassingDisplayTime", JToken.FromObject(PassingDisplayTime));
    }

    /// <summary>
    /// Assigns the backing fields directly, so loading neither saves nor raises notifications,
    /// except the one ApplicationClock raises when a clock is restored. Missing keys give defaults:
    /// false for both flags, 20 for PassingDisplayTime and id 0 for the championship lookup.
    /// </summary>
    protected override void LoadAppSettings(JToken? settings)
    {
        _timingDisplaySettings = TimingDisplaySettings.FromJson(settings?["TimingDisplay"]);
        _venusSettings = VenusSettings.FromJson(settings?["Venus"]);
        _dLineSettings = DLineSettings.FromJson(settings?["DLine"]);

        // A saved controller is rebuilt only when its Type entry equals the ScoreboardViewModel
        // class name. It is deserialized against this context from the Properties entry, and any
        // other type leaves the controller unrestored.
        if (settings?["Scoreboard"] is JObject { } scoreboardSettings &&
            scoreboardSettings["Type"]?.Value<string>() == nameof(ScoreboardViewModel))
            _scoreboardController = ScoreboardViewModel.Deserialize(this, scoreboardSettings["Properties"]);

        // The restored controller saves through this context whenever it raises OnSave, as one
        // assigned through the ScoreboardController setter does.
        if (_scoreboardController != null)
            _scoreboardController.OnSave += (_, _) => Save();

        if (settings?["ApplicationClock"] is JObject clockSettings)
            LoadApplicationClock(clockSettings);

        LoadChampionship(settings?["SelectedChampionship"]?.Value<int>() ?? 0);
        _liveResultsEnabled = settings?["LiveResultsEnabled"]?.Value<bool>() ?? false;
        _previewEnabled = settings?["PreviewEnabled"]?.Value<bool>() ?? false;
        _showPassingTime = settings?["PassingDisplayTime"]?.Value<int>() ?? 20;
    }

    /// <summary>
    /// The base context creates the clock from its saved JSON. The clock is then published through
    /// a change notification and initialized afterwards, and Initialize is skipped when creation
    /// yields null.
    /// </summary>
    private void LoadApplicationClock(JObject settings)
    {
        _applicationClock = CreateApplicationClock(settings);
        RaisePropertyChanged(nameof(ApplicationClock));
        ApplicationClock?.Initialize();
    }

    /// <summary>
    /// Opens a short-lived database context only for this lookup and disposes it at the end of the
    /// method; the found entity is kept after that context is gone.
    /// </summary>
    private void LoadChampionship(int championshipId)
    {
        using var db = GetDbContext();
        _selectedChampionship = db.Set<Championship>().Find(championshipId);
    }

    /// <summary>
    /// Adds the scoreboard values as extras to the Sentry scope after the base context's own,
    /// sending the controller in its serialized form.
    /// </summary>
    public override void SetSentryContext()
    {
        base.SetSentryContext();
        SentrySdk.ConfigureScope(scope =>
        {
            scope.SetExtra("Scoreboard.ApplicationClock", ApplicationClock?.ToString());
            scope.SetExtra("Scoreboard.PreviewEnabled", PreviewEnabled);
            scope.SetExtra("Scoreboard.PassingDisplayTime", PassingDisplayTime);
            scope.SetExtra("Scoreboard.ScoreboardController", ScoreboardController?.Serialize());
        });
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
    }
}
