/*
 * Starts the WPF scoreboard application under Prism and shuts it down again. OnStartup first
 * builds logging, an event source listener and error reporting, then checks database compatibility
 * before handing over to Prism. Prism then calls RegisterTypes, CreateShell and OnInitialized.
 * When no valid connection string exists, registration stops early and a connection settings
 * window replaces the main window. The fields hold what was created along the way, and OnExit
 * disposes it in a fixed order, with the bootstrap resources last.
 */
using Microsoft.Extensions.Logging;
using Prism.Ioc;
using Prism.Unity;
using Sentry;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.Infrastructure.Logging;
using FenraTor.Infrastructure.Services;
using FenraTor.Infrastructure.Services.Updates;
using FenraTor.Infrastructure.Support;
using FenraTor.Logging;
using FenraTor.Options.Support;
using FenraTor.Infrastructure.Annotations;
using FenraTor.Scoreboard.Interfaces;
using FenraTor.Scoreboard.ViewModels;
using FenraTor.Scoreboard.ViewModels.Scoreboard;
using FenraTor.Scoreboard.Views;
using FenraTor.DAL;
using FenraTor.DAL.Abstract;
using FenraTor.Infrastructure;
using FenraTor.Infrastructure.Controls;
using FenraTor.Port.Concrete.Protocols.Scoreboard.DLine;
using FenraTor.Port.Concrete.Protocols.Scoreboard.Venus7000;
using Prism.Services.Dialogs;
using System;
using System.ComponentModel;
using AppContext = FenraTor.Infrastructure.Services.AppContext;

namespace FenraTor.Scoreboard
{
    public partial class App : PrismApplication
    {
        #region Fields
        /// <summary>
        /// Set only when RegisterTypes gets past the connection string check; otherwise it stays
        /// null and OnExit skips it.
        /// </summary>
        private IScoreboardAppContext? _appContext;
        private LoggingBootstrap? _logging;
        private ILogger<App>? _logger;
        private FenraTorEventSourceListener? _eventSourceListener;
        /// <summary>
        /// Disposal handle for the error reporting set up in OnStartup.
        /// </summary>
        private IDisposable? _sentry;
        /// <summary>
        /// Both output services stay null without a valid connection string; TryDispose ignores
        /// null.
        /// </summary>
        private Services.Venus.VenusOutputService? _venusOutput;
        private Services.DLine.DLineOutputService? _dLineOutput;
        #endregion Fields

        #region Public Methods
        /// <summary>
        /// The first try covers only the bootstrap. A logging failure shows a message box and shuts
        /// down without rethrowing, because no logger exists yet. Any other failure is logged,
        /// reported and rethrown.
        /// </summary>
        protected override void OnStartup(System.Windows.StartupEventArgs e)
        {
            try
            {
                _logging = new LoggingBootstrap("FenraTor.Scoreboard", "Scoreboard-.log");
                _logger = _logging.LoggerFactory.CreateLogger<App>();
                _eventSourceListener = new FenraTorEventSourceListener(_logging.LoggerFactory);
                _sentry = SentryBootstrap.Start("FenraTor.Scoreboard", typeof(App).Assembly, _logger);

                // Subscribed only once logging works; DisposeBootstrapResources removes it again.
                DispatcherUnhandledException += OnDispatcherUnhandledException;
            }
            catch (LoggingInitializationException loggingException)
            {
                System.Windows.MessageBox.Show(loggingException.Message, "Logging initialization failed", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                DisposeBootstrapResources();
                Shutdown();
                return;
            }
            catch (Exception exception)
            {
                TryLogCritical(exception, "Application failed during bootstrap");
                SentrySdk.CaptureException(exception);
                DisposeBootstrapResources();
                throw;
            }

            try
            {
                _logger.LogInformation("Starting Application={Application}, Version={Version}",
                    "FenraTor.Scoreboard", _logging.Version);

                string configFile = AppContext.ConfigFilePath;
                // An incompatible database shuts down before base.OnStartup, so Prism never
                // registers types or creates a shell.
                if (!DatabaseCompatibilityStartup.CanStart(configFile, UpdateConfiguration.Create(), _logger))
                {
                    Shutdown();
                    return;
                }

                // Prism calls RegisterTypes and CreateShell from here, and both rely on _logging
                // and _logger already being set.
                base.OnStartup(e);
            }
            catch (Exception exception)
            {
                TryLogCritical(exception, "Application failed during Prism startup");
                SentrySdk.CaptureException(exception);
                DisposeBootstrapResources();
                throw;
            }
        }

        /// <summary>
        /// When no connection string exists, MainWindow is the connection window and no update
        /// check starts.
        /// </summary>
        protected override void OnInitialized()
        {
            base.OnInitialized();

            // Den stillen Update-Hintergrundcheck startet nur das Hauptfenster.
            if (MainWindow is MainWindow)
                Container.Resolve<IApplicationUpdateService>().StartAutomaticCheck();
        }

        protected override void RegisterTypes(IContainerRegistry containerRegistry)
        {
            // The null-forgiving operator relies on OnStartup having built logging before
            // base.OnStartup.
            containerRegistry.RegisterInstance<ILoggerFactory>(_logging!.LoggerFactory);
            // An open generic registration, so every ILogger<T> resolves from the shared factory.
            containerRegistry.Register(typeof(ILogger<>), typeof(Logger<>));
            containerRegistry.RegisterInstance(UpdateConfiguration.Create());
            containerRegistry.RegisterSingleton<IApplicationUpdateClient, VelopackUpdateClient>();
            containerRegistry.RegisterSingleton<IApplicationUpdateUserInterface, ApplicationUpdateUserInterface>();
            containerRegistry.RegisterSingleton<IApplicationUpdateService, ApplicationUpdateService>();
            containerRegistry.RegisterDialogWindow<FluentDialogWindow>();
            containerRegistry.RegisterInfrastructureDialogs();
            containerRegistry.RegisterDialog<OptionsView, OptionsViewModel>(nameof(OptionsView));

            // Without a connection string CreateShell shows the connection settings instead, so
            // nothing below is needed.
            if (!CSInitializer.HasValidConnectionString(AppContext.ConfigFilePath))
                return;

            // One DbContext is created and registered as an instance, so all consumers and the app
            // context share it.
            var dbContextFactory = new DbContextFactory(CSInitializer.Load(AppContext.ConfigFilePath), _logging.LoggerFactory);
            var dbContext = dbContextFactory.GetDbContext();
            containerRegistry.RegisterInstance(dbContext);
            var appContext = new Services.ScoreboardAppContext(dbContext, _logging.LoggerFactory);
            _appContext = appContext;
            containerRegistry.RegisterInstance<IScoreboardAppContext>(appContext);
            containerRegistry.RegisterInstance<IAppContext>(appContext);
            // The same object is registered under three interfaces, so each resolves to one
            // instance.
            containerRegistry.RegisterInstance<IDbContextFactory>(appContext);

            // The settings restore the scoreboard's layout and position; a first start gets a new one.
            appContext.ScoreboardController ??= new ScoreboardViewModel(appContext);
            // The cast assumes a restored controller is a ScoreboardViewModel; any other type
            // throws InvalidCastException.
            var controller = (ScoreboardViewModel)appContext.ScoreboardController;
            containerRegistry.RegisterInstance<IScoreboardController>(controller);
            // Registered under its concrete type as well, so constructors asking for either type
            // get the same object.
            containerRegistry.RegisterInstance(controller);

            // The output services are started here, during registration, with the controller they
            // read from. They are disposed in OnExit before the app context they depend on.
            _venusOutput = new Services.Venus.VenusOutputService(appContext, new Venus7000UdpSender(), Dispatcher,
                _logging.LoggerFactory.CreateLogger<Services.Venus.VenusOutputService>());
            _dLineOutput = new Services.DLine.DLineOutputService(appContext, new DLineSerialSender(), Dispatcher,
                _logging.LoggerFactory.CreateLogger<Services.DLine.DLineOutputService>());
            containerRegistry.RegisterInstance(_venusOutput);
            containerRegistry.RegisterInstance(_dLineOutput);
            _venusOutput.Start(controller);
            _dLineOutput.Start(controller);

            // Logs the context once at startup and again on each change of event or competition.
            LogApplicationContext(appContext);
            appContext.PropertyChanged += OnAppContextPropertyChanged;
        }

        private void OnAppContextPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Any other property change is ignored.
            if (e.PropertyName == nameof(IAppContext.SelectedEvent) ||
                e.PropertyName == nameof(IAppContext.SelectedCompetition))
            {
                LogApplicationContext((IScoreboardAppContext)sender);
            }
        }

        private void LogApplicationContext(IScoreboardAppContext appContext)
        {
            // The null-conditional accesses log null when no event or competition is selected.
            _logger!.LogInformation("Application context: Customer={Customer}, Event={Event}, Competition={Competition}, TimingDevice={TimingDevice}",
                null,
                appContext.SelectedEvent?.ExtendedName,
                appContext.SelectedCompetition?.ExtendedName,
                null);
        }

        protected override System.Windows.Window CreateShell()
        {
            // Repeats the check from RegisterTypes. Without a connection string nothing that
            // MainWindow needs has been registered.
            if (!CSInitializer.HasValidConnectionString(AppContext.ConfigFilePath))
            {
                System.Windows.Application.Current.MainWindow = new DbConnectionView(new DbConnectionViewModel(AppContext.ConfigFilePath));
                System.Windows.Application.Current.MainWindow.Show();
                // The connection window was shown by hand and set as MainWindow, so no shell is
                // returned to Prism.
                return null!;
            }

            _logger!.LogInformation("Application starting up");
            return Container.Resolve<MainWindow>();
        }

        [UsedImplicitly]
        private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            // Sets the context first so the captured event carries it.
            SetSentryContext();
            _logger!.LogError(e.Exception, "Unhandled dispatcher exception");
            // e.Handled is not set, so WPF's default handling of the exception still follows.
            SentrySdk.CaptureException(e.Exception);
        }

        private void SetSentryContext()
        {
            // Resolve throws when RegisterTypes returned early and no IScoreboardAppContext
            // exists; the catch absorbs that.
            try
            {
                (Container.Resolve<IScoreboardAppContext>() as Services.ScoreboardAppContext)?.SetSentryContext();
            }
            catch (Exception)
            {
                // Context enrichment must never mask the original exception handling path.
            }
        }

        /// <summary>
        /// Output services go first, then the main view model and the app context they use. The
        /// finally block releases bootstrap resources even if one of those steps throws.
        /// </summary>
        protected override void OnExit(System.Windows.ExitEventArgs e)
        {
            try
            {
                TryLogInformation("Application shutting down");
                TryDispose(_dLineOutput, "D-Line output");
                // Clearing the field keeps a later call from disposing the service a second time.
                _dLineOutput = null;
                TryDispose(_venusOutput, "Venus output");
                _venusOutput = null;
                // The main view model is disposed only when its DataContext implements
                // IDisposable.
                TryDispose(MainWindow?.DataContext as IDisposable, "main view model");
                TryDispose(_appContext, "application context");
            }
            finally
            {
                DisposeBootstrapResources();
                base.OnExit(e);
            }
        }

        /// <summary>
        /// Runs after a failed bootstrap and again in OnExit. Each field is copied and cleared
        /// before disposal, so each resource is disposed at most once. Logging is released last, so
        /// failures in the earlier disposals can still be logged.
        /// </summary>
        private void DisposeBootstrapResources()
        {
            DispatcherUnhandledException -= OnDispatcherUnhandledException;

            var eventSourceListener = _eventSourceListener;
            _eventSourceListener = null;
            TryDispose(eventSourceListener, "event source listener");

            var sentry = _sentry;
            _sentry = null;
            TryDispose(sentry, "Sentry");

            var logging = _logging;
            _logging = null;
            TryDispose(logging, "logging bootstrap");
        }

        /// <summary>
        /// Null is ignored. A failure is logged and swallowed, so the following resources are still
        /// disposed.
        /// </summary>
        private void TryDispose(IDisposable? resource, string resourceName)
        {
            if (resource is null)
                return;

            try
            {
                resource.Dispose();
            }
            catch (Exception exception)
            {
                TryLogError(exception, $"Failed to dispose {resourceName}");
            }
        }

        /// <summary>
        /// _logger is null when startup failed before CreateLogger, and the call is then skipped.
        /// </summary>
        private void TryLogInformation(string message)
        {
            try
            {
                _logger?.LogInformation(message);
            }
            catch (Exception)
            {
                // Logging must not mask the original exit or exception path.
            }
        }

        /// <summary>
        /// Same pattern as TryLogInformation, used for disposal failures.
        /// </summary>
        private void TryLogError(Exception exception, string message)
        {
            try
            {
                _logger?.LogError(exception, message);
            }
            catch (Exception)
            {
                // Logging must not mask the original lifecycle failure.
            }
        }

        /// <summary>
        /// Used on the startup failure paths just before the exception is rethrown.
        /// </summary>
        private void TryLogCritical(Exception exception, string message)
        {
            try
            {
                _logger?.LogCritical(exception, message);
            }
            catch (Exception)
            {
                // The original exception remains the important outcome.
            }
        }
        #endregion Public Methods
    }
}
