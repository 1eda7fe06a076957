/*
 * Starts the photo-finish WPF application under Prism with a Unity container. OnStartup applies
 * any pending Velopack update, builds logging, an event-source listener and Sentry, and checks
 * database compatibility. It then hands over to Prism, which calls RegisterTypes,
 * ConfigureModuleCatalog, CreateShell and OnInitialized. Database services and the shared
 * PhotoFinishContext are registered only when the config file holds a valid connection string;
 * otherwise CreateShell shows a connection dialog instead of the main window. The fields hold
 * bootstrap resources that DisposeBootstrapResources releases on a failed start or on exit.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using Prism.Ioc;
using Prism.Modularity;
using Prism.Unity;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.Infrastructure.Services;
using FenraTor.Infrastructure.Services.Updates;
using FenraTor.Infrastructure.Support;
using FenraTor.Logging;
using FenraTor.Options;
using FenraTor.Options.Support;
using FenraTor.DAL;
using FenraTor.DAL.Abstract;
using FenraTor.Infrastructure;
using FenraTor.Infrastructure.Controls;
using FenraTor.PhotoFinish.CommandHandlers;
using FenraTor.PhotoFinish.Commands;
using FenraTor.PhotoFinish.Interfaces;
using FenraTor.PhotoFinish.Services;
using JetBrains.Annotations;
using Velopack;
using Microsoft.Extensions.Logging;
using FenraTor.Infrastructure.Logging;

namespace FenraTor.PhotoFinish
{
    public partial class App : PrismApplication
    {
        /// <summary>
        /// Owns the logger factory. RegisterTypes relies on it being set, because Prism only
        /// reaches RegisterTypes through base.OnStartup, after the bootstrap block succeeded.
        /// </summary>
        private LoggingBootstrap? _logging;
        private ILogger<App>? _logger;
        private FenraTorEventSourceListener? _eventSourceListener;
        private IDisposable? _sentry;
        /// <summary>
        /// Set only when RegisterTypes finds a valid connection string, so the PropertyChanged
        /// subscription can be removed and the context disposed at shutdown.
        /// </summary>
        private IPhotoFinishAppContext? _appContext;

        protected override void OnStartup(StartupEventArgs e)
        {
            // Used as the name for logging, Sentry and the first log line.
            const string applicationName = "FenraTor.PhotoFinish";
            // 011 has no Program.cs (App.xaml makes its Main), so Velopack's install and update hooks run here,
            // before any window; the update client's UpdateManager needs them. A downloaded update is applied first.
            VelopackApp.Build().Run();
            // The update client is built here from a fresh UpdateConfiguration, because the
            // container does not exist yet.
            ApplicationUpdateStartup.ApplyPendingUpdateAndRestart(new VelopackUpdateClient(UpdateConfiguration.Create()));
            // A logging failure gets its own catch because no logger exists yet: the user sees a
            // message box and the app shuts down. Any other bootstrap error is logged if possible,
            // sent to Sentry and rethrown.
            try
            {
                _logging = new LoggingBootstrap(applicationName, "PhotoFinish-.log");
                _logger = _logging.LoggerFactory.CreateLogger<App>();
                _eventSourceListener = new FenraTorEventSourceListener(_logging.LoggerFactory);
                _sentry = SentryBootstrap.Start(applicationName, typeof(App).Assembly, _logger);
                // Hooked only after the logger and Sentry exist, since the handler uses both.
                DispatcherUnhandledException += OnDispatcherUnhandledException;
            }
            catch (LoggingInitializationException exception)
            {
                MessageBox.Show(exception.Message, "Logging initialization failed", MessageBoxButton.OK,
                    MessageBoxImage.Error);
                // Releases whatever was created before the failure; TryDispose skips the null
                // fields.
                DisposeBootstrapResources();
                Shutdown();
                return;
            }
            catch (Exception exception)
            {
                TryLogCritical(exception, "Application failed during bootstrap");
                Sentry.SentrySdk.CaptureException(exception);
                DisposeBootstrapResources();
                throw;
            }

            // Second phase, with logging in place. A false compatibility result ends the app
            // before Prism builds its container or any window.
            try
            {
                _logger.LogInformation("Starting Application={Application}, Version={Version}", applicationName, _logging.Version);
                if (!DatabaseCompatibilityStartup.CanStart(FenraTor.Infrastructure.Services.AppContext.ConfigFilePath,
                        UpdateConfiguration.Create(), _logger))
                {
                    Shutdown();
                    return;
                }

                // Prism's startup runs RegisterTypes, ConfigureModuleCatalog, CreateShell and
                // OnInitialized from here.
                base.OnStartup(e);
            }
            catch (Exception exception)
            {
                TryLogCritical(exception, "Application failed during Prism startup");
                Sentry.SentrySdk.CaptureException(exception);
                DisposeBootstrapResources();
                throw;
            }
        }

        protected override void OnInitialized()
        {
            base.OnInitialized();

            // The type test skips the automatic update check while the connection dialog is the
            // main window.
            if (MainWindow is MainWindow)
            {
                Container.Resolve<IApplicationUpdateService>().StartAutomaticCheck();
            }
        }

        protected override void RegisterTypes(IContainerRegistry containerRegistry)
        {
            containerRegistry.RegisterInstance<ILoggerFactory>(_logging!.LoggerFactory);
            // The open generic lets each ILogger<T> resolve through the factory registered above.
            containerRegistry.Register(typeof(ILogger<>), typeof(Logger<>));
            containerRegistry.RegisterInstance(UpdateConfiguration.Create());
            containerRegistry.RegisterSingleton<IApplicationUpdateClient, VelopackUpdateClient>();
            containerRegistry.RegisterSingleton<IApplicationUpdateUserInterface, ApplicationUpdateUserInterface>();
            containerRegistry.RegisterSingleton<IApplicationUpdateService, ApplicationUpdateService>();
            containerRegistry.RegisterDialogWindow<FluentDialogWindow>();
            containerRegistry.RegisterInfrastructureDialogs();
            containerRegistry.RegisterSingleton<PhotoFinishActivation>();
            // Command handlers are transient, so each resolve gets a new one, unlike the update
            // services and MainWindow, which are singletons.
            containerRegistry.Register<IAppAsyncCommandHandler<SavePulseCommand>, SavePulseCommandHandler>();
            containerRegistry.Register<IAppAsyncCommandHandler<SaveClockLapCommand>, SaveClockLapCommandHandler>();
            containerRegistry.Register<IAppAsyncCommandHandler<ClearClockLapsCommand>, ClearClockLapsCommandHandler>();
            containerRegistry.Register<IAppAsyncCommandHandler<SaveClockResultCommand>, SaveClockResultCommandHandler>();
            containerRegistry.Register<IAppAsyncCommandHandler<SaveTerminalEvidenceCommand>, SaveTerminalEvidenceCommandHandler>();
            containerRegistry.Register<IAppAsyncCommandHandler<SaveFinalEvidenceCommand>, SaveFinalEvidenceCommandHandler>();
            containerRegistry.RegisterSingleton<MainWindow>();

            // Without a connection string only the connection dialog is shown (CreateShell).
            if (!CSInitializer.HasValidConnectionString(FenraTor.Infrastructure.Services.AppContext.ConfigFilePath))
            {
                return;
            }

            // One DbContext is created here from the config file's connection string and
            // registered as an instance, so everything that resolves it shares it.
            var dbContextFactory = new DbContextFactory(CSInitializer.Load(FenraTor.Infrastructure.Services.AppContext.ConfigFilePath), _logging.LoggerFactory);
            var dbContext = dbContextFactory.GetDbContext();
            containerRegistry.RegisterInstance<IDbContextFactory>(dbContextFactory);
            containerRegistry.RegisterInstance(dbContext);

            // One context object serves three interfaces, so a change seen through any of them is
            // the same state. The current theme is applied now, and later changes arrive through
            // PropertyChanged.
            var appContext = new PhotoFinishContext(dbContext, _logging.LoggerFactory);
            _appContext = appContext;
            containerRegistry.RegisterInstance<IPhotoFinishAppContext>(appContext);
            containerRegistry.RegisterInstance<ITimingAppContext>(appContext);
            containerRegistry.RegisterInstance<IAppContext>(appContext);
            ApplyTheme(appContext.Theme);
            appContext.PropertyChanged += OnAppContextPropertyChanged;
        }

        /// <summary>
        /// Any theme other than Dark maps to light: for example, a Light value gives
        /// ThemeMode.Light and UseDarkVariants false.
        /// </summary>
        private void ApplyTheme(ApplicationTheme theme)
        {
            Resources["FenraTor.Icons.UseDarkVariants"] = theme == ApplicationTheme.Dark;
            ThemeMode = theme == ApplicationTheme.Dark ? ThemeMode.Dark : ThemeMode.Light;
        }

        private void OnAppContextPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(IPhotoFinishAppContext.Theme))
            {
                // Invoke moves the change onto the UI thread and blocks the raising thread until
                // the theme is applied, so the event can come from any thread.
                Dispatcher.Invoke(() => ApplyTheme(((IPhotoFinishAppContext)sender!).Theme));
            }

            // Only event, competition or timing-device changes write a context log line; a Theme
            // change is applied but not logged.
            if (e.PropertyName is nameof(IPhotoFinishAppContext.SelectedEvent)
                    or nameof(IPhotoFinishAppContext.SelectedCompetition)
                    or nameof(IPhotoFinishAppContext.TimingDevice))
            {
                LogApplicationContext((IPhotoFinishAppContext)sender!);
            }
        }

        private void LogApplicationContext(IPhotoFinishAppContext appContext)
        {
            // The Customer placeholder is always filled with null here. The other values use ?.,
            // so a missing selection logs as null.
            _logger.LogInformation(
                "Application context: Customer={Customer}, Event={Event}, Competition={Competition}, TimingDevice={TimingDevice}",
                null,
                appContext.SelectedEvent?.ExtendedName,
                appContext.SelectedCompetition?.ExtendedName,
                appContext.TimingDevice?.ToString());
        }

        protected override void ConfigureModuleCatalog(IModuleCatalog moduleCatalog)
        {
            base.ConfigureModuleCatalog(moduleCatalog);
            
            // ClockOptionsModule is added after whatever the base catalog provides.
            moduleCatalog.AddModule(typeof(ClockOptionsModule));
        }

        protected override Window? CreateShell()
        {
            // Same check as in RegisterTypes. Returning null gives Prism no shell, so the dialog
            // set as Current.MainWindow is the only window.
            if (!CSInitializer.HasValidConnectionString(FenraTor.Infrastructure.Services.AppContext.ConfigFilePath))
            {
                Current.MainWindow = new DbConnectionView(new DbConnectionViewModel(FenraTor.Infrastructure.Services.AppContext.ConfigFilePath));
                Current.MainWindow.Show();
                return null;
            }

            // _logger is set here because base.OnStartup only runs after the bootstrap succeeded.
            _logger.LogInformation("Application starting up");

            return Container.Resolve<MainWindow>();
        }


        [UsedImplicitly]
        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            // The context is set before the capture so the Sentry event carries it. e.Handled is
            // not set, so WPF's default handling of the exception follows.
            SetSentryContext();

            _logger.LogError(e.Exception, "Unhandled dispatcher exception");
            Sentry.SentrySdk.CaptureException(e.Exception);
        }

        private void SetSentryContext()
        {
            // Resolve can throw when no IPhotoFinishAppContext was registered because the
            // connection string was missing. The as-cast yields null for any other implementation,
            // and both cases just skip setting the context.
            try
            {
                (Container.Resolve<IPhotoFinishAppContext>() as PhotoFinishContext)?.SetSentryContext();
            }
            catch (Exception)
            {
                // Ignore sentry errors to prevent them from interfering with the main functionality
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            try
            {
                TryLogInformation("Application shutting down");
            }
            finally
            {
                // In the finally block, resources are released and base.OnExit runs even if the
                // log call throws.
                DisposeBootstrapResources();
                base.OnExit(e);
            }
        }

        /// <summary>
        /// The app context is disposed first so its settings are written while logging still works.
        /// The logging bootstrap goes last, so TryDispose can still log failures of the earlier
        /// resources.
        /// </summary>
        private void DisposeBootstrapResources()
        {
            if (_appContext != null)
            {
                _appContext.PropertyChanged -= OnAppContextPropertyChanged;
                // Writes settings still waiting to be saved.
                TryDispose(_appContext, "application context");
                _appContext = null;
            }

            DispatcherUnhandledException -= OnDispatcherUnhandledException;

            // Each field is copied and cleared before disposal, so a repeated call, such as a
            // failed start followed by OnExit, disposes nothing twice.
            FenraTorEventSourceListener? eventSourceListener = _eventSourceListener;
            _eventSourceListener = null;
            TryDispose(eventSourceListener, "event source listener");

            IDisposable? sentry = _sentry;
            _sentry = null;
            TryDispose(sentry, "Sentry");

            LoggingBootstrap? logging = _logging;
            _logging = null;
            TryDispose(logging, "logging bootstrap");
        }

        /// <summary>
        /// A failing Dispose is logged and swallowed, so one bad resource doesn't stop the rest
        /// from being released.
        /// </summary>
        private void TryDispose(IDisposable? resource, string resourceName)
        {
            if (resource == null)
            {
                return;
            }

            try
            {
                resource.Dispose();
            }
            catch (Exception exception)
            {
                TryLogError(exception, "Failed to dispose " + resourceName);
            }
        }

        /// <summary>
        /// Logging errors are swallowed, and ?. covers a logger that was never created. This makes
        /// these helpers usable on every failure path, including before logging exists.
        /// </summary>
        private void TryLogInformation(string message)
        {
            try
            {
                _logger?.LogInformation(message);
            }
            catch (Exception)
            {
            }
        }

        private void TryLogError(Exception exception, string message)
        {
            try
            {
                _logger?.LogError(exception, message);
            }
            catch (Exception)
            {
            }
        }

        private void TryLogCritical(Exception exception, string message)
        {
            try
            {
                _logger?.LogCritical(exception, message);
            }
            catch (Exception)
            {
            }
        }

    }
}
