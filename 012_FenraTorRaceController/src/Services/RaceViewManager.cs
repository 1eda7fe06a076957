/*
 * Shows the race screen for the selected competition. SetupRaceView registers the content region
 * and every inner region only once, each with a delegate that Prism evaluates when it fills the
 * region, so the views always come from whatever scope is current at that moment. ShowCompetition
 * tears down the previous scope and editor session, builds a child container for the new
 * competition, picks the mass-start or pair content view, and then activates that view or clears
 * the region. A change to SelectedCompetition or TimingDevice reruns ShowCompetition on the UI
 * dispatcher, and Dispose unsubscribes and tears down the current scope.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.Infrastructure.ResultEditing;
using FenraTor.RaceController.Controllers;
using FenraTor.RaceController.Interfaces;
using FenraTor.RaceController.Models;
using FenraTor.RaceController.Services.ResultEditing;
using FenraTor.RaceController.ViewModels;
using FenraTor.RaceController.Views;
using Prism.Regions;
using Unity;
using Unity.Lifetime;

namespace FenraTor.RaceController.Services
{
    /// <summary>
    /// Puts the pair-race or mass-start content for the selected competition into the Shell's
    /// content region and fills its regions. Each competition gets its own child container holding
    /// its controllers and view models; changing the competition or the clock disposes it and builds
    /// the next.
    /// </summary>
    public sealed class RaceViewManager : IRaceViewManager, IDisposable
    {
        private readonly IUnityContainer _container;
        private readonly IRegionManager _regionManager;
        private readonly IFenraTorContext _appContext;
        /// <summary>
        /// Maps region names to view factories. Regions of both layouts are listed; each factory
        /// runs against the current scope.
        /// </summary>
        private readonly Dictionary<string, Func<IUnityContainer, object>> _regionViews = new();
        /// <summary>
        /// Null when no competition is selected or the setup failed; CreateRegionView then yields
        /// no view.
        /// </summary>
        private IUnityContainer _scope;
        /// <summary>
        /// The competition's registration with the result editor bridge; it is ended together with
        /// the scope.
        /// </summary>
        private IDisposable _editorSession;
        private FrameworkElement _content;
        /// <summary>
        /// Guards the event subscription and the region registrations, because a second
        /// SetupRaceView call must not register duplicate views or handlers.
        /// </summary>
        private bool _isSetUp;

        public RaceViewManager(IUnityContainer container, IRegionManager regionManager, IFenraTorContext appContext)
        {
            _container = container ?? throw new ArgumentNullException(nameof(container));
            _regionManager = regionManager ?? throw new ArgumentNullException(nameof(regionManager));
            _appContext = appContext ?? throw new ArgumentNullException(nameof(appContext));
            // Most regions resolve one view from the scope. The rink regions use CreateRinkView
            // because that view is composed from several parts.
            _regionViews[PairedRaceRegionNames.TitleRegion] = s => s.Resolve<TitleView>();
            _regionViews[PairedRaceRegionNames.RaceRegion] = s => s.Resolve<RaceView>();
            _regionViews[PairedRaceRegionNames.RaceInfoRegion] = s => s.Resolve<RaceInfoView>();
            _regionViews[PairedRaceRegionNames.RinkRegion] = CreateRinkView;
            _regionViews[PairedRaceRegionNames.ResultsRegion] = s => s.Resolve<ResultsRegionView>();
            _regionViews[PairedRaceRegionNames.PassagesRegion] = s => s.Resolve<LapsView>();
            _regionViews[PairedRaceRegionNames.PulsesRegion] = s => s.Resolve<PulseView>();
            _regionViews[MassStartRaceRegionNames.RaceRegion] = s => s.Resolve<MassStartRaceView>();
            _regionViews[MassStartRaceRegionNames.ResultRegion] = s => s.Resolve<ResultsRegionView>();
            _regionViews[MassStartRaceRegionNames.RinkRegion] = CreateRinkView;
            _regionViews[MassStartRaceRegionNames.PulsesRegion] = s => s.Resolve<PulseView>();
        }

        public void SetupRaceView()
        {
            if (!_isSetUp)
            {
                _isSetUp = true;
                _appContext.PropertyChanged += AppContextOnPropertyChanged;
                // The lambda reads _content when Prism calls it, not now, so it yields whichever
                // content view ShowCompetition last set.
                _regionManager.RegisterViewWithRegion(RegionNames.ContentRegion, () => _content);
                // Each iteration's regionView is captured separately, so every region keeps its
                // own factory.
                foreach (var regionView in _regionViews)
                    _regionManager.RegisterViewWithRegion(regionView.Key, () => CreateRegionView(regionView.Value));
            }
            ShowCompetition();
        }

        private void AppContextOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName is not (nameof(IFenraTorContext.SelectedCompetition) or nameof(IFenraTorContext.TimingDevice)))
                return;
            // Without a WPF application there is no dispatcher, and the rebuild runs directly.
            // Calls made off the UI thread are marshalled synchronously with Invoke.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher != null && !dispatcher.CheckAccess())
                dispatcher.Invoke(ShowCompetition);
            else
                ShowCompetition();
        }

        private void ShowCompetition()
        {
            // The old scope is always disposed first, even when the new selection is null, so two
            // competitions' controllers never live at the same time.
            DisposeScope();
            var competition = _appContext.SelectedCompetition;
            // Cleared before the rebuild, so a failed setup leaves the content region empty
            // instead of showing the previous competition.
            _content = null;
            if (competition != null)
            {
                try
                {
                    _scope = CreateScope(competition);
                    // The content view is created only after the scope succeeds, and a new
                    // instance is made for each competition.
                    _content = RaceLayoutSelector.UsesMassStartLayout(competition.Distance)
                        ? new MassStartContentView()
                        : new PairedRaceContentView();
                }
                catch (Exception ex)
                {
                    FenraTorEventSource.Log.Error($"The race views of competition {competition.CompetitionId} could not be set up: {ex}");
                    // CreateScope disposes its own container on failure. This call covers the case
                    // where the scope was already assigned and the content view constructor threw.
                    DisposeScope();
                }
            }

            // Before the Shell has created the content region there is nothing to update; the
            // registration made in SetupRaceView supplies _content once the region appears.
            if (!_regionManager.Regions.ContainsRegionWithName(RegionNames.ContentRegion))
                return;
            var region = _regionManager.Regions[RegionNames.ContentRegion];
            if (_content == null)
                region.RemoveAll();
            else
                region.Activate(_content);
        }

        /// <summary>
        /// A view that fails to build is logged and returns null, so one bad view does not stop the
        /// other regions from filling.
        /// </summary>
        private object CreateRegionView(Func<IUnityContainer, object> create)
        {
            if (_scope == null)
                return null;
            try
            {
                return create(_scope);
            }
            catch (Exception ex)
            {
                FenraTorEventSource.Log.Error($"A race view could not be created: {ex}");
                return null;
            }
        }

        /// <summary>
        /// Builds a new composite each call: the rink view placed inside the competition
        /// information view, with its header hidden.
        /// </summary>
        private static object CreateRinkView(IUnityContainer scope) =>
            new CompetitionInformationView(scope.Resolve<CompetitionInformationViewModel>())
            {
                CentralContent = scope.Resolve<RinkView>(),
                ShowHeader = false,
            };

        /// <summary>
        /// The competition's session objects, its race controller by race kind, the result
        /// controllers and services, and the view models, all disposed with the container.
        /// </summary>
        private IUnityContainer CreateScope(Competition competition)
        {
            // Registrations go into the child container, which still resolves services from the
            // parent. Disposing it disposes the competition's singletons.
            var scope = _container.CreateChildContainer();
            try
            {
                var competitionId = competition.CompetitionId;
                var massStart = RaceLayoutSelector.UsesMassStartLayout(competition.Distance);
                var elimination = RaceLayoutSelector.IsElimination(competition.Distance);
                var authority = new RaceSessionAuthority(competitionId, _appContext.IsMasterClock);
                var lifetime = new RaceSessionLifetime();
                // Non-elimination competitions get an empty session, so anything that depends on a
                // session can still resolve one.
                var session = elimination
                    ? _container.Resolve<IEliminationRaceSessionProvider>().Get(competitionId)
                    : EliminationRaceSession.Empty(competitionId);
                scope.RegisterInstance(authority);
                scope.RegisterInstance(lifetime);
                scope.RegisterInstance(new RaceSessionOperationBoundary());
                scope.RegisterInstance(session);
                if (elimination)
                {
                    // Registered both as the concrete type and as the interface, so both resolve
                    // to the same policy instance.
                    var policy = new EliminationMassStartFormatPolicy(session.TotalLaps);
                    scope.RegisterInstance(policy);
                    scope.RegisterInstance<IMassStartFormatPolicy>(policy);
                }
                else
                {
                    scope.RegisterInstance<IMassStartFormatPolicy>(new MassStartFormatPolicy(competition.Distance.Laps));
                }

                // Elimination is tested first, so it wins even when the distance also counts as a
                // mass start.
                var controllerType = elimination ? typeof(EliminationRaceController)
                    : massStart ? typeof(MassStartRaceController)
                    : typeof(PairRaceController);
                scope.RegisterSingleton(controllerType);
                // Both interface registrations resolve the one singleton controller, so every
                // consumer shares it.
                scope.RegisterFactory<IRaceController>(c => c.Resolve(controllerType));
                // Only mass starts expose IMassStartRaceController; in a pair-race scope that
                // interface has no registration.
                if (massStart)
                    scope.RegisterFactory<IMassStartRaceController>(c => c.Resolve(controllerType));

                // The clock id is 0 when no timing device is set. ApplicationClock is read each
                // time a message is sent, not when the scope is built.
                scope.RegisterFactory<IRaceSnapshotPublisher>(c => new RaceSnapshotPublisher(
                        c.Resolve<IRaceSnapshotReader>(), authority, lifetime, _appContext.TimingDevice?.ClockId ?? 0,
                        message => _appContext.ApplicationClock?.Send(message)),
                    new ContainerControlledLifetimeManager());
                scope.RegisterSingleton<IClockResultsController, ClockResultsController>();
                scope.RegisterSingleton<IResultsController, ResultsController>();
                scope.RegisterSingleton<IEliminationProjectionService, EliminationProjectionService>();
                scope.RegisterSingleton<IEliminationRaceResetService, EliminationRaceResetService>();
                scope.RegisterSingleton<IEliminationParticipantResetService, EliminationParticipantResetService>();
                foreach (var viewModel in new[]
                         {
                             typeof(TitleViewModel), typeof(RaceViewModel), typeof(RaceInfoViewModel), typeof(RinkViewModel),
                             typeof(ResultsRegionViewModel), typeof(LapsViewModel), typeof(PulseViewModel),
                             typeof(MassStartRaceViewModel), typeof(CompetitionInformationViewModel),
                         })
                    scope.RegisterSingleton(viewModel);

                // The controllers are built now, so a competition that cannot be raced fails here
                // and not half way through filling the regions.
                scope.Resolve<IRaceController>();
                // The concrete ResultsController is needed for the two callbacks below; this cast
                // relies on the registration made above.
                var results = (ResultsController)scope.Resolve<IResultsController>();
                // 010's result editor sees this session (live only on the master clock), and its
                // recalculations and lap deletions reach the live results; DisposeScope ends it.
                var bridge = (ResultEditorSessionBridge)_container.Resolve<IResultEditorSessionBridge>();
                // The state delegate is evaluated on every query. An ended lifetime yields
                // LocallyStoppedRemoteUnknown; otherwise the master clock yields KnownLive, and
                // any other clock yields Unknown.
                _editorSession = bridge.RegisterSession(competitionId,
                    () => lifetime.IsEnded ? EditorSessionState.LocallyStoppedRemoteUnknown
                        : authority.IsMasterClock ? EditorSessionState.KnownLive : EditorSessionState.Unknown,
                    results.RefreshCanonicalAsync, results.RequestFreshCalculation);
                return scope;
            }
            catch
            {
                // The partly built container is disposed and the exception rethrown, so
                // ShowCompetition logs it and shows no content.
                scope.Dispose();
                throw;
            }
        }

        /// <summary>
        /// _scope is cleared first so region factories running meanwhile see no scope. The editor
        /// session ends before the container, so the bridge stops reaching results services that
        /// are being disposed.
        /// </summary>
        private void DisposeScope()
        {
            var scope = _scope;
            _scope = null;
            _editorSession?.Dispose();
            _editorSession = null;
            scope?.Dispose();
        }

        public void Dispose()
        {
            _appContext.PropertyChanged -= AppContextOnPropertyChanged;
            DisposeScope();
        }
    }
}
