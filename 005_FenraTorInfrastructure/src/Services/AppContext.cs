// The settings-holding application context that 009's ScoreboardAppContext and
// (through TimingAppContext) 007's FenraTorContext build on.
using System.Globalization;
using System.IO;
using System.Reflection;
using FenraTor.DAL;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.Port.Abstract;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Prism.Mvvm;
using Sentry;

namespace FenraTor.Infrastructure.Services
{
    /// <summary>
    /// Settings live in a JSON file. The constructor reads it and hands it to LoadAppSettings, which
    /// subclasses extend (writing their fields directly). Save takes a snapshot of the settings,
    /// PreSave adding the subclass's keys; the snapshot is written shortly after, so a burst of
    /// changes writes once, and FlushPendingSettings or Dispose writes it at once.
    /// </summary>
    public abstract class AppContext : BindableBase, IAppContext
    {
        private static readonly TimeSpan SaveDelay = TimeSpan.FromMilliseconds(500);
        private readonly object _saveLock = new();
        private readonly Timer _saveTimer;
        private readonly string _settingsFilePath;
        private readonly bool _loading;
        private string _pendingSettings;
        private Event _selectedEvent;
        protected Competition _selectedCompetition;
        private string _connectionString;
        private CultureInfo _cultureInfo = CultureInfo.CurrentUICulture;
        private int _lapTimePrecision = 2;

        protected AppContext(IDbContext dbContext, ILoggerFactory loggerFactory, string settingsFilePath = null)
        {
            DbContext = dbContext;
            LoggerFactory = loggerFactory ?? NullLoggerFactory.Instance;
            Logger = LoggerFactory.CreateLogger(GetType());
            _connectionString = dbContext?.ConnectionString;
            _settingsFilePath = settingsFilePath ?? Path.Combine(AppDataFolder,
                (Assembly.GetEntryAssembly()?.GetName().Name ?? "FenraTor") + ".settings.json");
            _saveTimer = new Timer(_ => FlushPendingSettings());
            _loading = true;
            try
            {
                Load();
            }
            finally
            {
                _loading = false;
            }
        }

        /// <summary>The programs' shared config file holding the database connection string (see CSInitializer).</summary>
        public static string ConfigFilePath => Path.Combine(DataFolder, "FenraTor.config");

        private static string DataFolder =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FenraTor");

        /// <summary>The shared context the selected event and competition are loaded into.</summary>
        protected IDbContext DbContext { get; }

        protected ILoggerFactory LoggerFactory { get; }

        protected ILogger Logger { get; }

        public string SettingsFilePath => _settingsFilePath;

        public virtual Event SelectedEvent
        {
            get => _selectedEvent;
            set
            {
                if (!SetProperty(ref _selectedEvent, value)) return;
                // A competition of another event no longer belongs to the selection.
                if (_selectedCompetition != null && _selectedCompetition.EventId != value?.EventId)
                    SelectedCompetition = null;
                Save();
            }
        }

        public virtual Competition SelectedCompetition
        {
            get => _selectedCompetition;
            set => SetProperty(ref _selectedCompetition, value, Save);
        }

        public string ConnectionString
        {
            get => _connectionString;
            set => SetProperty(ref _connectionString, value);
        }

        /// <summary>The language of the user interface; setting it also sets the threads' UI culture.</summary>
        public CultureInfo CultureInfo
        {
            get => _cultureInfo;
            set
            {
                if (value == null || !SetProperty(ref _cultureInfo, value)) return;
                ApplyCulture(value);
                Save();
            }
        }

        public string AppDataFolder => Directory.CreateDirectory(DataFolder).FullName;

        public string AppVersion =>
            (Assembly.GetEntryAssembly() ?? GetType().Assembly).GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? (Assembly.GetEntryAssembly() ?? GetType().Assembly).GetName().Version?.ToString() ?? string.Empty;

        public int LapTimePrecision
        {
            get => _lapTimePrecision;
            set => SetProperty(ref _lapTimePrecision, value, Save);
        }

        public void OpenAppDataFolderInExplorer() => ShellLauncher.Open(AppDataFolder);

        /// <summary>A new context on the connection string; the caller disposes it.</summary>
        public virtual IDbContext GetDbContext() =>
            string.IsNullOrEmpty(ConnectionString)
                ? new SkatingDbContext()
                : new SkatingDbContext(ConnectionString, LoggerFactory.CreateLogger<SkatingDbContext>());

        /// <summary>
        /// Takes a snapshot of the settings now and writes it after a short delay. Ignored while the
        /// settings are being loaded.
        /// </summary>
        protected void Save()
        {
            if (_loading) return;
            var settings = new JObject
            {
                { nameof(SelectedEvent), SelectedEvent?.EventId },
                { nameof(SelectedCompetition), SelectedCompetition?.CompetitionId },
                { nameof(CultureInfo), CultureInfo?.Name },
                { nameof(LapTimePrecision), LapTimePrecision }
            };
            PreSave(settings);
            lock (_saveLock)
            {
                _pendingSettings = settings.ToString(Formatting.Indented);
                _saveTimer.Change(SaveDelay, Timeout.InfiniteTimeSpan);
            }
        }

        public void FlushPendingSettings()
        {
            lock (_saveLock)
            {
                if (_pendingSettings == null) return;
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_settingsFilePath))!);
                    var temporary = _settingsFilePath + ".tmp";
                    File.WriteAllText(temporary, _pendingSettings);
                    File.Move(temporary, _settingsFilePath, true);
                    _pendingSettings = null;
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    // Kept pending: the next Save or flush tries again.
                    Logger.LogWarning(exception, "Could not save the settings to {SettingsFile}", _settingsFilePath);
                }
            }
        }

        /// <summary>Adds the subclass's keys to the settings about to be saved; the keys must differ from the base's.</summary>
        protected virtual void PreSave(JObject settings)
        {
        }

        /// <summary>Reads the subclass's keys; settings is an empty object when no file exists yet.</summary>
        protected virtual void LoadAppSettings(JToken settings)
        {
        }

        /// <summary>Creates the application clock a settings object describes (its "Type" names the 006 class).</summary>
        protected IApplicationClock CreateApplicationClock(JObject settings) =>
            (IApplicationClock)CreateTimingDevice(settings, LoggerFactory);

        /// <summary>
        /// Creates a 006 device from its Serialize() output: "Type" is the class's full name, and the
        /// class's static Deserialize(JObject, ILoggerFactory) builds it.
        /// </summary>
        public static ITimingDevice CreateTimingDevice(JObject settings, ILoggerFactory loggerFactory)
        {
            var typeName = (string)settings?["Type"]
                           ?? throw new ArgumentException("The device settings name no Type.", nameof(settings));
            var type = typeof(ITimingDevice).Assembly.GetType(typeName)
                       ?? throw new ArgumentException($"Unknown timing device type '{typeName}'.", nameof(settings));
            var deserialize = type.GetMethod("Deserialize", BindingFlags.Public | BindingFlags.Static, null,
                                  new[] { typeof(JObject), typeof(ILoggerFactory) }, null)
                              ?? throw new ArgumentException($"Timing device type '{typeName}' cannot be deserialized.", nameof(settings));
            return (ITimingDevice)deserialize.Invoke(null, BindingFlags.DoNotWrapExceptions, null,
                new object[] { settings, loggerFactory }, null);
        }

        /// <summary>Adds the selection and settings to Sentry's scope, so crash reports carry them.</summary>
        public virtual void SetSentryContext()
        {
            SentrySdk.ConfigureScope(scope =>
            {
                scope.SetExtra(nameof(SelectedEvent), SelectedEvent?.ExtendedName);
                scope.SetExtra(nameof(SelectedCompetition), SelectedCompetition?.ExtendedName);
                scope.SetExtra(nameof(CultureInfo), CultureInfo?.Name);
                scope.SetExtra(nameof(LapTimePrecision), LapTimePrecision);
                scope.SetExtra(nameof(AppVersion), AppVersion);
            });
        }

        private void Load()
        {
            JObject settings;
            try
            {
                settings = File.Exists(_settingsFilePath) ? JObject.Parse(File.ReadAllText(_settingsFilePath)) : new JObject();
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
            {
                Logger.LogWarning(exception, "Could not read the settings from {SettingsFile}; defaults are used", _settingsFilePath);
                settings = new JObject();
            }

            if (CultureInfoFrom((string)settings[nameof(CultureInfo)]) is { } culture)
            {
                _cultureInfo = culture;
                ApplyCulture(culture);
            }
            _lapTimePrecision = (int?)settings[nameof(LapTimePrecision)] ?? _lapTimePrecision;
            try
            {
                if ((int?)settings[nameof(SelectedEvent)] is { } eventId && DbContext != null)
                    _selectedEvent = DbContext.Set<Event>().Find(eventId);
                if ((int?)settings[nameof(SelectedCompetition)] is { } competitionId && _selectedEvent != null)
                    _selectedCompetition = DbContext.Set<Competition>().Find(competitionId) is { } competition &&
                                           competition.EventId == _selectedEvent.EventId ? competition : null;
            }
            catch (Exception exception)
            {
                // No database at hand: start without a selection.
                Logger.LogWarning(exception, "Could not load the selected event and competition");
            }

            LoadAppSettings(settings);
        }

        private static CultureInfo CultureInfoFrom(string name)
        {
            try
            {
                return string.IsNullOrEmpty(name) ? null : CultureInfo.GetCultureInfo(name);
            }
            catch (CultureNotFoundException)
            {
                return null;
            }
        }

        private static void ApplyCulture(CultureInfo culture)
        {
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            CultureInfo.CurrentUICulture = culture;
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposing) return;
            _saveTimer.Dispose();
            FlushPendingSettings();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
