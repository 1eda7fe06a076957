/*
 * Boots the Prism WPF application in two stages: first logging, the event source listener, Sentry
 * and the dispatcher crash handler, then a database compatibility check, a splash screen and the
 * Prism pipeline, which calls RegisterTypes, ConfigureModuleCatalog, CreateShell and
 * OnInitialized. Those three Prism steps repeat the same two gates, a valid licence and then a
 * stored connection string, and must stay in step. When either gate fails, no database or context
 * is registered, no module is loaded, and a licence or connection window becomes the main window
 * instead of Shell. One context object, registered under three interfaces, drives the theme and
 * the context log lines through PropertyChanged. Exit and each caught startup failure end in
 * DisposeBootstrapResources.
 */
using System;
using System.ComponentModel;
using System.Data.Entity;
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using AutoMapper;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Prism.Unity;
using Prism.Services.Dialogs;
using Prism.Modularity;
using FenraTor.DAL;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.Dialog.Modules.CompetitionModule;
using FenraTor.Dialog.Modules.DatabaseModule;
using FenraTor.Dialog.Modules.EventModule;
using FenraTor.ImportExport;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.Infrastructure.Logging;
using FenraTor.Infrastructure.Services.Updates;
using FenraTor.License;
using FenraTor.Logging;
using FenraTor.Options;
using FenraTor.Options.Support;
using FenraTor.Printing;
using FenraTor.RaceController;
using FenraTor.Services;
using FenraTor.Toolbar;
using FenraTor.Dialog.Modules.WorldCupModule;
using Sentry;
using Prism.Ioc;
using FenraTor.Infrastructure;
using FenraTor.Infrastructure.Services;
using FenraTor.Infrastructure.Controls;
using FenraTor.Infrastructure.Support;
using AppContext = FenraTor.Infrastructure.Services.AppContext;
using MessageBoxImage = FenraTor.Infrastructure.Controls.MessageBox.MessageBoxImage;

namespace FenraTor
{
    public partial class App : PrismApplication
    {
        /// <summary>
        /// One shared validator, asked at each gate; RegisterTypes, CreateShell and
        /// ConfigureModuleCatalog all rely on it giving the same answer.
        /// </summary>
        private readonly LicenseValidatorHelper _licenseHelper = LicenseValidatorHelper.Instance;
        /// <summary>
        /// These four are set only in the first stage of OnStartup and cleared again by
        /// DisposeBootstrapResources, so any of them may be null in the failure and shutdown paths.
        /// </summary>
        private LoggingBootstrap _logging;
        private ILogger<App> _logger;
        private FenraTorEventSourceListener _eventSourceListener;
        private IDisposable _sentry;

        protected override void OnStartup(StartupEventArgs e)
        {
            try
            {
                _logging = new LoggingBootstrap("FenraTor", "FenraTor-.log");
                _logger = _logging.LoggerFactory.CreateLogger<App>();
                _eventSourceListener = new FenraTorEventSourceListener(_logging.LoggerFactory);
                _sentry = SentryBootstrap.Start("FenraTor", typeof(App).Assembly, _logger);
                // Hooked last, once logging and Sentry exist, because the handler uses both.
                DispatcherUnhandledException += OnDispatcherUnhandledException;
            }
            catch (LoggingInitializationException exception)
            {
                // A plain WPF message box, because no logger can be relied on here; the full
                // System.Windows name is needed since MessageBoxImage is aliased to the
                // infrastructure type.
                MessageBox.Show(
                    exception.Message,
                    "Logging initialization failed",
                    MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
                DisposeBootstrapResources();
                Shutdown();
                return;
            }
            catch (Exception exception)
            {
                // _logger may still be null if the failure came before it was created, which
                // TryLogCritical tolerates; after cleanup the exception is rethrown, so startup
                // does not go on.
                TryLogCritical(exception, "Application failed during bootstrap");
                SentrySdk.CaptureException(exception, false, true);
                DisposeBootstrapResources();
                throw;
            }

            try
            {
            // A false answer shuts down before the splash screen and before Prism builds the
            // container, so no window or module is created.
            if (!DatabaseCompatibilityStartup.CanStart(AppContext.ConfigFilePath, UpdateConfiguration.Create(), _logger))
            {
                Shutdown();
                return;
            }

            var startupWatch = Stopwatch.StartNew();
            var splashScreen = new SplashScreen("resources/splash.png");
            // Passing true lets WPF close the splash screen by itself once the application has
            // loaded.
            splashScreen.Show(true);

            _logger.LogInformation(
                "Starting Application={Application}, Version={Version}",
                "FenraTor",
                _logging.Version);
            // Runs the Prism pipeline, so the logged startup time covers building the container,
            // the module catalog and the main window.
            base.OnStartup(e);
            startupWatch.Stop();
            _logger.LogWarning("Application Startup Time: {StartupTime}", startupWatch.Elapsed);
            }
            catch (Exception exception)
            {
                // Same cleanup as in the first stage, but by now _logger exists.
                TryLogCritical(exception, "Application failed during Prism startup");
                SentrySdk.CaptureException(exception, false, true);
                DisposeBootstrapResources();
                throw;
            }
        }

        protected override void OnInitialized()
        {
            base.OnInitialized();

            // CreateShell may have made a licence or connection window the main window; automatic
            // update checks start only when the full Shell is the main window.
            if (MainWindow is Shell)
            {
                Container.Resolve<IApplicationUpdateService>().StartAutomaticCheck();
            }
        }

        /// <summary>
        /// Registers what the App and the modules resolve. The database and the application context
        /// are built on the connection string stored where DbConnectionView saves it, so they are
        /// registered only when one is set; without it no module is loaded (ConfigureModuleCatalog).
        /// </summary>
        protected override void RegisterTypes(IContainerRegistry containerRegistry)
        {
            // The open generic registration lets any ILogger<T> be resolved as a Logger<T> over
            // this one shared factory.
            containerRegistry.RegisterInstance<ILoggerFactory>(_logging.LoggerFactory);
            containerRegistry.Register(typeof(ILogger<>), typeof(Logger<>));
            // Built once from the profiles found in the assemblies of the two module types and
            // shared by every consumer.
            containerRegistry.RegisterInstance<IMapper>(RegisterMapperProfiles().CreateMapper());
            // Create returns a new options object on each call; the update services get this
            // registered one.
            containerRegistry.RegisterInstance(UpdateConfiguration.Create());
            containerRegistry.RegisterSingleton<IApplicationUpdateClient, VelopackUpdateClient>();
            containerRegistry.RegisterSingleton<IApplicationUpdateUserInterface, ApplicationUpdateUserInterface>();
            containerRegistry.RegisterSingleton<IApplicationUpdateService, ApplicationUpdateService>();
            containerRegistry.RegisterDialogWindow<FluentDialogWindow>();
            containerRegistry.RegisterInfrastructureDialogs();
            // Singleton, so CreateShell and anything else that resolves Shell get the same window.
            containerRegistry.RegisterSingleton<Shell>();

            // Building the context starts the saved timing device and the application clock, so
            // nothing of it is built behind a refused licence (see CreateShell).
            if (!_licenseHelper.IsValid())
            {
                return;
            }

            if (!CSInitializer.HasValidConnectionString(AppContext.ConfigFilePath))
            {
                return;
            }

            // One factory for the whole run, built from the stored connection string and shared by
            // the per-resolve contexts and the application context below.
            var dbContextFactory = new DbContextFactory(CSInitializer.Load(AppContext.ConfigFilePath), _logging.LoggerFactory);
            containerRegistry.RegisterInstance<IDbContextFactory>(dbContextFactory);
            // A new context per resolve: each dialog saves, cancels and disposes only its own.
            containerRegistry.Register<IDbContext>(() => dbContextFactory.GetDbContext());

            // The application context keeps its own long-lived database context, separate from the
            // per-resolve ones. It is registered as the same instance under three interfaces, so
            // all consumers share one state.
            var appContext = new FenraTorContext(dbContextFactory.GetDbContext(), _logging.LoggerFactory);
            containerRegistry.RegisterInstance<IFenraTorContext>(appContext);
            containerRegistry.RegisterInstance<ITimingAppContext>(appContext);
            containerRegistry.RegisterInstance<IAppContext>(appContext);
            // Applied before any window is created, then kept in step through PropertyChanged.
            ApplyTheme(appContext.Theme);
            appContext.PropertyChanged += OnAppContextPropertyChanged;
        }

        private void ApplyTheme(ApplicationTheme theme)
        {
            // Example: Dark sets the icon flag true and ThemeMode to Dark; any other value gives
            // false and Light.
            Resources["FenraTor.Icons.UseDarkVariants"] = theme == ApplicationTheme.Dark;
            ThemeMode = theme == ApplicationTheme.Dark ? ThemeMode.Dark : ThemeMode.Light;
        }

        private void OnAppContextPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(IFenraTorContext.Theme))
            {
                // Invoke runs the change on the UI thread, where resources and ThemeMode must be
                // set, and blocks the raising thread until the theme is applied.
                Dispatcher.Invoke(() => ApplyTheme(((IFenraTorContext)sender).Theme));
            }

            // Only these three changes write a context line; other changes, Theme included, are
            // not logged.
            if (e.PropertyName is nameof(IFenraTorContext.SelectedEvent)
                or nameof(IFenraTorContext.SelectedCompetition)
                or nameof(IFenraTorContext.TimingDevice))
            {
                LogApplicationContext((IFenraTorContext)sender);
            }
        }

        private void LogApplicationContext(IFenraTorContext appContext)
        {
            // The company name is preferred and Name is used when it is null; an unset selection
            // is logged as null rather than failing.
            var customer = _licenseHelper.License.Customer;
            _logger.LogInformation(
                "Application context: Customer={Customer}, Event={Event}, Competition={Competition}, TimingDevice={TimingDevice}",
                customer?.CompanyName ?? customer?.Name,
                appContext.SelectedEvent?.ExtendedName,
                appContext.SelectedCompetition?.ExtendedName,
                appContext.TimingDevice?.ToString());
        }

        private MapperConfiguration RegisterMapperProfiles()
        {
            var configuration = new MapperConfiguration(cfg =>
            {
                cfg.AddMaps(
                    typeof(RaceControllerModule),
                    typeof(DatabaseMenuModule));
            });

            return configuration;
        }

        protected override Window CreateShell()
        {
            // The licence is checked first, so a refused licence shows the licence window even
            // when no connection string is stored.
            if (!_licenseHelper.IsValid())
            {
                MainWindow = new LicenseWindow(new LicenseViewModel(_licenseHelper));
                MainWindow.Show();

                // Returning null makes Prism skip its shell setup; this window was already made
                // the main window and shown above.
                return null;
            }

            if (!CSInitializer.HasValidConnectionString(AppContext.ConfigFilePath))
            {
                // The view gets the same config path that the check reads, so a string saved there
                // passes the check on the next start.
                MainWindow = new DbConnectionView(new DbConnectionViewModel(AppContext.ConfigFilePath));
                MainWindow.Show();

                return null;
            }

            // Reached only when both gates pass, the same case in which RegisterTypes registered
            // the database and the contexts.
            return Container.Resolve<Shell>();
        }

        protected override void ConfigureModuleCatalog(IModuleCatalog moduleCatalog)
        {
            // Same gates in the same order as RegisterTypes, so modules are added only when the
            // database and contexts were registered.
            if (!_licenseHelper.IsValid())
            {
                return;
            }

            if (!CSInitializer.HasValidConnectionString(AppContext.ConfigFilePath))
            {
                return;
            }

            base.ConfigureModuleCatalog(moduleCatalog);

            moduleCatalog.AddModule(typeof(DatabaseMenuModule));
            moduleCatalog.AddModule(typeof(EventMenuModule));
            moduleCatalog.AddModule(typeof(CompetitionMenuModule));
            moduleCatalog.AddModule(typeof(PrintingModule));
            moduleCatalog.AddModule(typeof(GeneralOptionsModule));
            moduleCatalog.AddModule(typeof(ClockOptionsModule));
            moduleCatalog.AddModule(typeof(DatabaseOptionsModule));

            // Licence flags switch on single modules: F6 adds ApiOptionsModule and F5 adds
            // WorldCupMenuModule, while the other modules load for every valid licence.
            if (_licenseHelper.License.F6)
            {
                moduleCatalog.AddModule(typeof(ApiOptionsModule));
            }

            moduleCatalog.AddModule(typeof(ToolbarModule));
            moduleCatalog.AddModule(typeof(Statusbar.StatusbarModule));
            moduleCatalog.AddModule(typeof(RaceControllerModule));
            moduleCatalog.AddModule(typeof(ImportExportModule));

            if (_licenseHelper.License.F5)
            {
                moduleCatalog.AddModule(typeof(WorldCupMenuModule));
            }
        }

        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            // Set before the capture below so that it applies to this report.
            SetSentryContext();
            _logger.LogError(e.Exception, "Unhandled dispatcher exception");
            SentrySdk.CaptureException(e.Exception);

            // So the program keeps running, you lose unsaved data however. But is not crashed
            e.Handled = true;

            // Handled is already true, so an exception from resolving the service or showing the
            // notification cannot undo that; it falls to the catch instead.
            try
            {
                Container.Resolve<IDialogService>()?.ShowNotification(
                    "You can continue running the program, however unpredicted program behavior can occur. The programmer has been notified." +
                    "\n\n" +
                    e.Exception.GetType().Name + "\n" + e.Exception.Message,
                    "Unhandled Exception!",
                    MessageBoxImage.Error);
            }
            catch
            {
                // If the error is in the dialog service or window service, we resolve with MessageBox
                MessageBox.Show(
                    "You can continue running the program, however unpredicted program behavior can occur. The programmer has been notified." +
                    "\n\n" +
                    e.Exception.GetType().Name + "\n" + e.Exception.Message,
                    "Unhandled Exception!");
            }
        }

        /// <summary>
        /// Errors are swallowed because this runs inside the crash handler, where a second
        /// exception would escape it. If the context is not a FenraTorContext, the cast yields
        /// null and nothing is set.
        /// </summary>
        private void SetSentryContext()
        {
            try
            {
                (Container.Resolve<IFenraTorContext>() as FenraTorContext)?.SetSentryContext();
            }
            catch (Exception)
            {
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            try
            {
                // Logged first, while logging is still alive; the finally block tears logging down
                // last.
                TryLogInformation("Application shutting down");

                FenraTorContext appContext = null;
                try
                {
                    // Throws when no context was registered, for example when startup stopped at a
                    // gate; the catch logs it and appContext stays null.
                    appContext = Container.Resolve<IFenraTorContext>() as FenraTorContext;
                }
                catch (Exception exception)
                {
                    TryLogError(exception, "Could not resolve context, probably not set because FenraTor did not start");
                }

                // The timing device is disposed before the container that holds the context; the
                // call is skipped when there is no context.
                TryDispose(appContext?.TimingDevice, "timing device");

                try
                {
                    // Only the Unity extension exposes the underlying container to dispose; any
                    // other container type is left as it is.
                    if (Container is UnityContainerExtension unityContainer)
                    {
                        TryDispose(unityContainer.Instance, "Unity container");
                    }
                }
                catch (Exception exception)
                {
                    TryLogError(exception, "Could not dispose Unity container");
                }
            }
            finally
            {
                // Runs even when the steps above throw, and runs last, so their failures can still
                // be logged.
                DisposeBootstrapResources();
                base.OnExit(e);
            }
        }

        private void DisposeBootstrapResources()
        {
            // Unhooked first, so a late dispatcher exception does not reach a handler whose logger
            // is being torn down.
            DispatcherUnhandledException -= OnDispatcherUnhandledException;

            // Each field is cleared before disposal, so repeated calls dispose each resource at
            // most once.
            var eventSourceListener = _eventSourceListener;
            _eventSourceListener = null;
            TryDispose(eventSourceListener, "event source listener");

            var sentry = _sentry;
            _sentry = null;
            TryDispose(sentry, "Sentry");

            // Logging goes last, so failures while disposing the listener or Sentry can still be
            // written.
            var logging = _logging;
            _logging = null;
            TryDispose(logging, "logging bootstrap");
        }

        private void TryDispose(IDisposable resource, string resourceName)
        {
            if (resource is null)
            {
                return;
            }

            try
            {
                // Failures are logged, not thrown, so one failing resource does not stop the
                // others from being disposed.
                resource.Dispose();
            }
            catch (Exception exception)
            {
                TryLogError(exception, "Failed to dispose " + resourceName);
            }
        }

        /// <summary>
        /// Used in the failure and shutdown paths, where _logger may be null; an exception thrown
        /// by logging is dropped so that it cannot mask the original error.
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

        /// <summary>
        /// Same pattern as TryLogInformation, at error level with the exception attached.
        /// </summary>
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

        /// <summary>
        /// Same pattern, at critical level, for the two startup failure handlers.
        /// </summary>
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

        private void InvokeOnUiThread(System.Action action)
        {
            // On the UI thread the action runs at once and synchronously; from any other thread it
            // is queued with BeginInvoke and this method returns without waiting.
            if (Dispatcher.CheckAccess())
            {
                action.Invoke();
            }
            else
            {
                Dispatcher.BeginInvoke(action);
            }
        }
        /// <summary>
        /// Logs a warning with the exception attached; the error is not rethrown.
        /// </summary>
        private void LogCompetitionLoadFailure(System.Exception error)
        {
            _logger.LogWarning(error, "Could not load competition information");
        }
    }
}
