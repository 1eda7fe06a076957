/*
 * Registers the race controller module's application-wide services, each with a single shared
 * instance. Services with parameterless resolution go through the Prism registry. Those whose
 * constructor arguments are spelled out are registered as Unity factories on _container with
 * ContainerControlledLifetimeManager, which likewise keeps one instance for the container. Last
 * come the named dialogs. Per-competition objects are not registered here: RaceViewManager builds
 * them in child containers.
 */
using FenraTor.DAL.Abstract;
using FenraTor.Infrastructure.CompetitionInformation;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.Infrastructure.ResultEditing;
using FenraTor.Infrastructure.Services.RaceSnapshots;
using FenraTor.RaceController.Interfaces;
using FenraTor.RaceController.Services;
using FenraTor.RaceController.Services.ResultEditing;
using FenraTor.RaceController.Services.Results;
using FenraTor.RaceController.Support;
using FenraTor.RaceController.ViewModels.Dialogs;
using FenraTor.RaceController.Views.Dialogs;
using Prism.Ioc;
using Unity;
using Unity.Lifetime;

namespace FenraTor.RaceController
{
  public partial class RaceControllerModule
  {
    /// <summary>
    /// Application-wide services: stores, sounds, timing log, the result editing services 010's
    /// result editor resolves, the dialogs and the race view manager. Per-competition controllers
    /// and view models are built by the race view manager.
    /// </summary>
    public void RegisterTypes(IContainerRegistry containerRegistry)
    {
      containerRegistry.RegisterSingleton<ISoundEffectService, SoundEffectService>();
      containerRegistry.RegisterSingleton<LogTimingEventService>();
      containerRegistry.RegisterSingleton<ClockLapStore>();
      containerRegistry.RegisterSingleton<ClockResultStore>();
      containerRegistry.RegisterSingleton<ResultStore>();
      containerRegistry.RegisterSingleton<IPulseHistoryLoader, PulseHistoryLoader>();
      containerRegistry.RegisterSingleton<IEliminationRaceSessionProvider, EliminationRaceSessionProvider>();
      containerRegistry.RegisterSingleton<IRaceSnapshotReader, RaceSnapshotReader>();
      containerRegistry.RegisterSingleton<ICompetitionInformationLoader, CompetitionInformationLoader>();
      // A single bridge instance matters because RaceViewManager resolves it from the root
      // container and registers each competition's session with that same object.
      containerRegistry.RegisterSingleton<IResultEditorSessionBridge, ResultEditorSessionBridge>();
      // As a singleton it keeps one child-container scope and one set of region registrations for
      // the whole application.
      containerRegistry.RegisterSingleton<IRaceViewManager, RaceViewManager>();

      // A factory is used so the constructor receives exactly these resolved arguments. The
      // lifetime manager makes the factory run once, with the instance reused afterwards.
      _container.RegisterFactory<ICompetitionInformationProvider>(
        c => new CompetitionInformationProvider(c.Resolve<IAppContext>(), c.Resolve<ICompetitionInformationLoader>()),
        new ContainerControlledLifetimeManager());
      containerRegistry.RegisterSingleton<ICompetitionInformationInvalidation, CompetitionInformationInvalidation>();
      _container.RegisterFactory<IResultCalculationService>(
        c => new ResultCalculationService(c.Resolve<IDbContextFactory>()), new ContainerControlledLifetimeManager());
      // The second constructor argument is passed as null rather than resolved from the container.
      _container.RegisterFactory<IClockMeasurementEditService>(
        c => new ClockMeasurementEditService(c.Resolve<IDbContextFactory>(), null, c.Resolve<IFenraTorContext>()),
        new ContainerControlledLifetimeManager());
      _container.RegisterFactory<IResultEditorDataService>(
        c => new ResultEditorDataService(c.Resolve<IDbContextFactory>(), c.Resolve<IFenraTorContext>()),
        new ContainerControlledLifetimeManager());

      // The string names are the keys used to open these dialogs through Prism's dialog service,
      // so callers must use the same text.
      containerRegistry.RegisterDialog<RestartLapDialogView, RestartLapDialogViewModel>("RestartLapDialogView");
      containerRegistry.RegisterDialog<IsuCodesDialogView, IsuCodesDialogViewModel>("IsuCodesDialogView");
      containerRegistry.RegisterDialog<FootnoteDialogView, FootnoteDialogViewModel>("FootnoteDialogView");
    }
  }
}
