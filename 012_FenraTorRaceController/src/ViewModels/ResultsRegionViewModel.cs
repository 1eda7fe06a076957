using System;
using System.Collections.Generic;
using System.ComponentModel;
using FenraTor.Infrastructure;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.RaceController.Interfaces;
using System.Linq;
using Prism.Commands;
using Prism.Services.Dialogs;
using FenraTor.DAL;
using FenraTor.DAL.Entities;
using FenraTor.RaceController.Models;
using FenraTor.RaceController.Services;
using FenraTor.RaceController.Support;

namespace FenraTor.RaceController.ViewModels
{
    /// <summary>
    /// Manages the race results section, which includes tabs for clock results, regular results, and
    /// optionally mass-start and World Cup views based on the event configuration.
    /// </summary>
    public class ResultsRegionViewModel : ViewModel, IDisposable
    {
        private readonly IFenraTorContext _appContext;
        private readonly RaceSessionAuthority _authority;
        private readonly ClockResultListViewModel _clockResultListViewModel;
        private readonly ResultListViewModel _resultListViewModel;
        private readonly WorldCupViewModel _worldCupViewModel;
        private readonly MassStartResultListViewModel _massStartResultViewModel;
        /// <summary>
        /// Non-null only when the active format is an elimination race.
        /// </summary>
        private readonly EliminationResultListViewModel _eliminationResultListViewModel;
        private ViewModel _activeViewModel;
        private int _selectedTab;

        /// <param name="lapStore">Shared clock lap store, passed through to the mass-start result grid.</param>
        /// <param name="massStartFormatPolicy">
        /// Passed through to the MassStartResultListViewModel; also decides whether the elimination tab is built.
        /// </param>
        public ResultsRegionViewModel(IFenraTorContext appContext,
                                      IResultsController resultsController,
                                      IClockResultsController clockResultsController,
                                      IRaceController raceController,
                                      ClockLapStore lapStore,
                                      IDialogService dialogService,
                                      IMassStartFormatPolicy massStartFormatPolicy,
                                      RaceSessionAuthority authority,
                                      EliminationRaceSession eliminationSession,
                                      IEliminationParticipantResetService participantResetService)
        {
            // Only the authority is null-checked; a null appContext fails later at the
            // PropertyChanged subscription instead of here.
            _authority = authority ?? throw new ArgumentNullException(nameof(authority));

            PageViewModels = new List<ResultTabContainer>();
            _resultListViewModel = new ResultListViewModel(resultsController);
            _clockResultListViewModel = new ClockResultListViewModel(clockResultsController, raceController, dialogService);
            // The mass-start grid exists only when the race controller also implements
            // IMassStartRaceController; otherwise its field stays null and so does the elimination
            // tab.
            if (raceController is IMassStartRaceController massStartController)
            {
                _massStartResultViewModel = new MassStartResultListViewModel(
                    appContext,
                    massStartController,
                    clockResultsController,
                    lapStore,
                    massStartFormatPolicy,
                    participantResetService,
                    dialogService);
                // Elimination-specific tab. Built only when the selected format is Elimination.
                if (massStartFormatPolicy.IsElimination)
                {
                    // Gets the shared authority and the race controller so it can follow the
                    // master-clock role and the race in progress.
                    _eliminationResultListViewModel = new EliminationResultListViewModel(
                        resultsController,
                        clockResultsController,
                        eliminationSession,
                        dialogService,
                        _authority,
                        isEliminationRace: true,
                        raceController: raceController);
                }
            }
            _worldCupViewModel = new WorldCupViewModel();
            _appContext = appContext;
            // Subscribed for the lifetime of this view model; Dispose removes the handler, so the
            // context does not keep this instance alive afterwards.
            _appContext.PropertyChanged += AppContextOnPropertyChanged;

            // Each command can execute only while its view is not the active one, so the button
            // for the current view is disabled.
            ClockResultViewCommand = new DelegateCommand(() => { ActiveViewModel = _clockResultListViewModel; }, () => ActiveViewModel != _clockResultListViewModel);
            ResultViewCommand = new DelegateCommand(() => { ActiveViewModel = _resultListViewModel; }, () => ActiveViewModel != _resultListViewModel);
            WorldCupViewCommand = new DelegateCommand(() => { ActiveViewModel = _worldCupViewModel; }, () => ActiveViewModel != _worldCupViewModel);
            // This command is not refreshed by the ActiveViewModel setter, so its enabled state
            // can lag behind tab changes made through the other commands.
            MassStartResultViewCommand = new DelegateCommand(() => { ActiveViewModel = _massStartResultViewModel; }, () => ActiveViewModel != _massStartResultViewModel);

            // Set after the commands are created because the setter raises CanExecuteChanged on
            // them; assigning earlier would dereference null commands.
            ActiveViewModel = _clockResultListViewModel;

            // Built once here and again only when the selected event changes; changing the
            // competition alone does not rebuild the tabs.
            LoadTabs();
        }

        /// <summary>
        /// Navigates to the clock results view.
        /// </summary>
        public DelegateCommand ClockResultViewCommand { get; }

        /// <summary>
        /// Navigates to the regular race results view.
        /// </summary>
        public DelegateCommand ResultViewCommand { get; }

        /// <summary>
        /// Navigates to the championship (stage results) view. Currently not wired to any tab.
        /// </summary>
        public DelegateCommand ChampionshipViewCommand { get; }

        /// <summary>
        /// Navigates to the World Cup standings view.
        /// </summary>
        public DelegateCommand WorldCupViewCommand { get; }

        /// <summary>
        /// Navigates to the mass-start result grid.
        /// </summary>
        public DelegateCommand MassStartResultViewCommand { get; }

        /// <summary>
        /// True when the selected event is a World Cup, controlling visibility of the World Cup tab.
        /// </summary>
        public bool IsWorldCup => _appContext.SelectedEvent?.Type == EventTypes.WorldCup;

        /// <summary>
        /// True when the selected competition exists within a Championship (i.e. it has a StageId), controlling visibility of the championship results tab.
        /// </summary>
        public bool IsChampionship => GetCompetitionStanding();

        /// <summary>
        /// The ordered list of tab headers and their corresponding view models, bound to the TabControl in the view.
        /// </summary>
        public List<ResultTabContainer> PageViewModels { get; }

        /// <summary>
        /// The result sub-view model currently displayed within the results section.
        /// </summary>
        public ViewModel ActiveViewModel
        {
            get => _activeViewModel;
            set
            {
                // CanExecuteChanged is raised even when SetProperty reports no change, which is
                // harmless because the commands just re-query their predicate.
                SetProperty(ref _activeViewModel, value);
                ClockResultViewCommand.RaiseCanExecuteChanged();
                ResultViewCommand.RaiseCanExecuteChanged();
                WorldCupViewCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Zero-based index of the currently selected tab in the results TabControl.
        /// </summary>
        public int SelectedTab
        {
            get => _selectedTab;
            set => SetProperty(ref _selectedTab, value);
        }

        /// <summary>
        /// Rebuilds PageViewModels based on the current event configuration and selects the first tab.
        /// </summary>
        private void LoadTabs()
        {
            // The list is cleared and refilled in place, so the same instance stays bound;
            // RaisePropertyChanged below is the only signal the view gets, since List does not
            // report changes.
            PageViewModels.Clear();

            // Mass-start distances get the mass-start grid as their first tab.
            if (_appContext.SelectedCompetition?.Distance.DistanceType == DistanceType.MassStart)
                PageViewModels.Add(new ResultTabContainer(_massStartResultViewModel));
            // Appears on every machine, after the mass-start tab when there is one.
            PageViewModels.Add(new ResultTabContainer(_clockResultListViewModel));
            // Master-only: the elimination tab, or the regular results tab when there is none.
            if (_authority.IsMasterClock)
            {
                // The cast gives the ?? operands a common type; without it the two subclasses
                // cannot be combined into one expression.
                PageViewModels.Add(new ResultTabContainer((ViewModel)_eliminationResultListViewModel ?? _resultListViewModel));
            }
			// Example order for a master machine at a World Cup mass-start: mass-start, clock,
			// elimination or results, World Cup.
			if (IsWorldCup)
                PageViewModels.Add(new ResultTabContainer(_worldCupViewModel));

            RaisePropertyChanged(nameof(PageViewModels));
            // Always resets to the first tab because indices shift when tabs are added or removed;
            // keeping the old index could select a different view.
            SelectedTab = 0;
        }

        private void AppContextOnPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            // Only SelectedEvent triggers a rebuild, although the mass-start check in LoadTabs
            // reads SelectedCompetition.
            if (args.PropertyName == nameof(IFenraTorContext.SelectedEvent))
            {
                LoadTabs();
            }
        }

        /// <summary>
        /// Checks whether the selected competition is linked to a Championship Stage,
        /// which is required to show cumulative stage standing results.
        /// </summary>
        private bool GetCompetitionStanding()
        {
            // No competition means no database query and no championship tab.
            if (_appContext.SelectedCompetition == null) return false;
            // A new context per call, disposed right away; every read of IsChampionship hits the
            // database.
            using (var context = _appContext.GetDbContext())
            {
                return context.Set<ChampionshipStage>().Any(x => x.CompetitionId == _appContext.SelectedCompetition.CompetitionId);
            }
        }

        /// <summary>
        /// Unsubscribes from the app context and disposes the child result view models so their state isn't kept rooted after the session is closed.
        /// </summary>
        public void Dispose()
        {
            // The regular result and World Cup view models are not disposed here.
            _appContext.PropertyChanged -= AppContextOnPropertyChanged;
            _clockResultListViewModel?.Dispose();
            _massStartResultViewModel?.Dispose();
            _eliminationResultListViewModel?.Dispose();
        }

        /// <summary>
        /// Pairs a tab header template with the actual result view model displayed when that tab is selected.
        /// </summary>
        public class ResultTabContainer
        {
            public ResultTabContainer(ViewModel viewModel)
            {
                ViewModel = viewModel;
            }

            /// <summary>
            /// Resource key used by the TabControl header template to render the tab's title.
            /// Resolves to full names like "ClockResultsTab", "ResultsTab", or "WorldCupTab".
            /// </summary>
            public string Name => GetTabName();

            /// <summary>
            /// The view model displayed under this tab's header.
            /// </summary>
            public ViewModel ViewModel { get; }

            /// <summary>
            /// Maps the contained view model type to its localization key name.
            /// </summary>
            private string GetTabName()
            {
                // Order matters only if the types derive from one another; the first match wins.
                if (ViewModel is ClockResultListViewModel) return "ClockResultsTab";
                if (ViewModel is ResultListViewModel) return "ResultsTab";
                if (ViewModel is WorldCupViewModel) return "WorldCupTab";
                if (ViewModel is MassStartResultListViewModel) return "MassStartResultsTab";
                if (ViewModel is EliminationResultListViewModel) return "EliminationResultsTab";

                // Fallback for an unrecognised or null view model, so the header still gets a key
                // instead of throwing.
                return "UnknownTab";
            }

            /// <summary>
            /// Returns the tab's resource key, used when the tab header is rendered without a custom template.
            /// </summary>
            public override string ToString()
            {
                return Name;
            }
        }
    }
}
