/*
 * Timing context that layers user settings on top of TimingAppContext and persists them as JSON.
 * Every settable property stores its field and calls Save, either directly after an equality guard
 * or through SetProperty's callback. PreSave adds each setting under its property name to the
 * settings object, and LoadAppSettings reads the same keys back into the fields without triggering
 * saves. License flags and the Sentry user come from the shared LicenseValidatorHelper instance.
 * The application clock is rebuilt from its stored JSON, initialized on load and disposed with the
 * context.
 */
using System.ComponentModel;
using System.IO;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Sentry;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.Infrastructure.Services;
using FenraTor.License;
using FenraTor.Port;
using FenraTor.Port.Abstract;

namespace FenraTor.Services
{
    public class FenraTorContext : TimingAppContext, IFenraTorContext
    {
        /// <summary>
        /// Light is also what LoadAppSettings falls back to for a missing or unknown stored theme.
        /// </summary>
        private ApplicationTheme _theme = ApplicationTheme.Light;

        //Application settings
        private IApplicationClock? _applicationClock;
        private int? _autoSwitchTimer;
        private bool _isMasterClock;
        private int? _lastStartNumber;
        private string? _outputFolder;
        private string? _scgConnectionString;
        private string? _apiKey;
        private string? _apiServerHost;
        private bool _passingSoundEffect = true;
        private bool _startSoundEffect = true;
        private bool _finalLapSoundEffect = true;
        private int _transponderIndicatorTimeOut = 60;

        public FenraTorContext(IDbContext dbContext, ILoggerFactory loggerFactory) : base(dbContext, loggerFactory) { }

        public ApplicationTheme Theme
        {
            get => _theme;
            set
            {
                if (!Enum.IsDefined(value)) return; // Ignore invalid enum values
                SetProperty(ref _theme, value, () => Save());
            }
        }

        public override Competition? SelectedCompetition
        {
            get => _selectedCompetition;
            // Writes the base class's field directly and saves on every assignment, even of the
            // same competition, then resets LastStartNumber to 1. That reset saves a second time
            // only when the number was not already 1.
            set
            {
                _selectedCompetition = value;
                Save();
                RaisePropertyChanged();
                LastStartNumber = 1;
            }
        }

        public int? LastStartNumber
        {
            get => _lastStartNumber;
            set
            {
                // The equality guard stops re-assigning the same value from causing a save and a
                // change notification; the setters below follow the same pattern.
                if (_lastStartNumber == value) return;
                _lastStartNumber = value;
                Save();
                RaisePropertyChanged();
            }
        }

        public int? AutoSwitchTimer
        {
            get => _autoSwitchTimer;
            set
            {
                if (_autoSwitchTimer == value) return;
                _autoSwitchTimer = value;
                Save();
                RaisePropertyChanged();
            }
        }

        public bool IsMasterClock
        {
            get => _isMasterClock;
            set
            {
                if (_isMasterClock == value) return;
                _isMasterClock = value;
                Save();
                RaisePropertyChanged();
            }
        }

        public IApplicationClock? ApplicationClock
        {
            get => _applicationClock;
            set
            {
                // Compared by reference, so only assigning a different clock object saves.
                if (_applicationClock == value) return;
                _applicationClock = value;
                Save();
                RaisePropertyChanged();
            }
        }

        public string? OutputFolder
        {
            get => _outputFolder;
            set
            {
                if (_outputFolder == value) return;
                _outputFolder = value;
                Save();
                RaisePropertyChanged();
            }
        }

        public string? ScgConnectionString
        {
            get => _scgConnectionString;
            set
            {
                if (_scgConnectionString == value) return;
                _scgConnectionString = value;
                Save();
                RaisePropertyChanged();
            }
        }

        public string? ApiKey
        {
            get => _apiKey;
            set => SetProperty(ref _apiKey, value, () => Save());
        }

        public string? ApiServerHost
        {
            get => _apiServerHost;
            set => SetProperty(ref _apiServerHost, value, () => Save());
        }

        public bool PassingSoundEffect
        {
            get => _passingSoundEffect;
            set => SetProperty(ref _passingSoundEffect, value, () => Save());
        }

        public bool StartSoundEffect
        {
            get => _startSoundEffect;
            set => SetProperty(ref _startSoundEffect, value, () => Save());
        }

        public bool FinalLapSoundEffect
        {
            get => _finalLapSoundEffect;
            set => SetProperty(ref _finalLapSoundEffect, value, () => Save());
        }

        /// <summary>
        /// Combines the output folder with the selected event's short name, e.g. C:\Timing and
        /// Final give C:\Timing\Final. It is null when there is no short name or the folder is
        /// blank.
        /// </summary>
        public string? EventFolder => SelectedEvent?.ShortName == null || string.IsNullOrWhiteSpace(OutputFolder)
            ? null
            : Path.Combine(OutputFolder, SelectedEvent.ShortName);

        public int TransponderIndicatorTimeOut
        {
            get => _transponderIndicatorTimeOut;
            set => SetProperty(ref _transponderIndicatorTimeOut, value, () => Save());
        }

        public string GemboxDocumentLicense { get; } = "YOUR_GEMBOX_DOCUMENT_LICENSE_KEY";
        public string GemboxSpreadsheetLicense { get; } = "YOUR_GEMBOX_SPREADSHEET_LICENSE_KEY";

        /// <summary>
        /// Reads the F5 and F6 flags of the shared license; the first access creates the singleton,
        /// which loads the license file.
        /// </summary>
        public bool HasWorldCupLicense => LicenseValidatorHelper.Instance.License.F5;
        public bool HasApiLicense => LicenseValidatorHelper.Instance.License.F6;

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The clock is released only on explicit disposal, ahead of the base class's
                // cleanup.
                _applicationClock?.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Assigns the field rather than the property, so loading neither saves nor notifies. A
        /// null settings object leaves the current clock untouched, and a newly created clock is
        /// initialized at once.
        /// </summary>
        private void LoadApplicationClock(JObject? settings)
        {
            if (settings == null) return;
            _applicationClock = CreateApplicationClock(settings);
            ApplicationClock!.Initialize();
        }

        protected override void PreSave(JObject settings)
        {
            // The base class writes its keys first, and JObject.Add throws on a duplicate name, so
            // none of these keys may repeat one the base already added.
            base.PreSave(settings);

            // Theme is stored by name, and the clock as its own serialized JSON, or null when no
            // clock is set.
            settings.Add(nameof(Theme), Theme.ToString());
            settings.Add(nameof(LastStartNumber), LastStartNumber);
            settings.Add(nameof(AutoSwitchTimer), AutoSwitchTimer);
            settings.Add(nameof(IsMasterClock), IsMasterClock);
            settings.Add(nameof(ApplicationClock), ApplicationClock?.Serialize());
            settings.Add(nameof(OutputFolder), OutputFolder);
            settings.Add(nameof(ScgConnectionString), ScgConnectionString);
            settings.Add(nameof(ApiServerHost), ApiServerHost);
            settings.Add(nameof(ApiKey), ApiKey);
            settings.Add(nameof(PassingSoundEffect), PassingSoundEffect);
            settings.Add(nameof(StartSoundEffect), StartSoundEffect);
            settings.Add(nameof(FinalLapSoundEffect), FinalLapSoundEffect);
            settings.Add(nameof(TransponderIndicatorTimeOut), TransponderIndicatorTimeOut);
        }

        protected override void LoadAppSettings(JToken? settings)
        {
            // Fields are assigned directly, bypassing the setters, so loading neither saves nor
            // raises change notifications.
            base.LoadAppSettings(settings);
            // Enum.TryParse also accepts numeric text, so a stored "7" parses. IsDefined then
            // rejects it unless 7 is a real member, and Light is used instead.
            _theme = Enum.TryParse<ApplicationTheme>((string?)settings[nameof(Theme)], out var theme) && Enum.IsDefined(theme) ? theme : ApplicationTheme.Light;
            // A missing key or a JSON null yields null here, while IsMasterClock below falls back
            // to false.
            _lastStartNumber = (int?)settings[nameof(LastStartNumber)];
            _autoSwitchTimer = (int?)settings[nameof(AutoSwitchTimer)];
            _isMasterClock = (bool?)settings[nameof(IsMasterClock)] ?? false;
            // Without a stored folder, output goes to a FenraTor folder under the user's
            // Documents.
            _outputFolder = (string?)settings[nameof(OutputFolder)] ??
                            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "FenraTor");
            _scgConnectionString = (string?)settings[nameof(ScgConnectionString)];
            _apiKey = (string?)settings[nameof(ApiKey)];
            _apiServerHost = (string?)settings[nameof(ApiServerHost)];
            // Missing keys load the field initializer values: sound cues on, a 60 second timeout.
            _passingSoundEffect = (bool?)settings[nameof(PassingSoundEffect)] ?? true;
            _startSoundEffect = (bool?)settings[nameof(StartSoundEffect)] ?? true;
            _finalLapSoundEffect = (bool?)settings[nameof(FinalLapSoundEffect)] ?? true;
            _transponderIndicatorTimeOut = (int?)settings[nameof(TransponderIndicatorTimeOut)] ?? 60;

            // The clock is loaded last, from its own nested object; a missing or non-object entry
            // passes null and keeps the current clock.
            LoadApplicationClock(settings[nameof(ApplicationClock)] as JObject);
        }

        public override void SetSentryContext()
        {
            // The base context is set first. The scope callback then adds the license customer, if
            // any, as the Sentry user with the id converted to text, plus extras for the
            // master-clock flag, the clock and the timing device.
            base.SetSentryContext();
            SentrySdk.ConfigureScope((scope) =>
            {
                // Configure the scope, for example by adding extra context
                var customer = LicenseValidatorHelper.Instance.License.Customer;
                // Without a customer the user is left unchanged; the extras are set either way.
                if (customer != null)
                {
                    scope.User = new SentryUser
                    {
                        Id = Convert.ToString(customer.Id),
                        Username = customer.Name,
                        Other = new Dictionary<string, string>
                        {
                            {"Customer", customer.CompanyName}
                        }
                    };
                }
                scope.SetExtra(nameof(IsMasterClock), IsMasterClock);
                scope.SetExtra(nameof(ApplicationClock), ApplicationClock?.ToString());
                scope.SetExtra(nameof(TimingDevice), TimingDevice?.Serialize());
            });
        }
    }
}
