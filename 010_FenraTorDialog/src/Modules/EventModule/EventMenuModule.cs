/*
 * A Prism module for the event menu. While the container is being built, it registers one shared
 * competition copy service and the dialogs for competitions, competitors, team competitors and
 * championships. Once the module is initialized, it resolves the event menu view and places it in
 * the main menu region. Prism calls RegisterTypes before OnInitialized, so every registration
 * exists by the time the menu view and its dialogs are resolved.
 */
using Prism.Ioc;
using Prism.Modularity;
using Prism.Regions;
using FenraTor.Infrastructure;
using FenraTor.Dialog.Modules.EventModule.Support;
using FenraTor.Dialog.Modules.EventModule.ViewModels;
using FenraTor.Dialog.Modules.EventModule.Views;
using Unity;

namespace FenraTor.Dialog.Modules.EventModule
{
    public class EventMenuModule : IModule
    {
        private readonly IUnityContainer _container;
        private readonly IRegionViewRegistry _registry;

        public EventMenuModule(IRegionViewRegistry registry, IUnityContainer container)
        {
            _registry = registry;
            _container = container;
        }

        /// <summary>
        /// Dialogs under the names the menu, the lists and the editors open them by.
        /// </summary>
        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            containerRegistry.RegisterSingleton<ICompetitionCopyService, CompetitionCopyService>();
            containerRegistry.RegisterDialog<CompetitionListView>();
            // The edit dialogs are registered under their view-model names. Code that opens them
            // must pass that name, for example "CompetitionEditViewModel", and not the name of the
            // view.
            containerRegistry.RegisterDialog<CompetitionEditView>(nameof(CompetitionEditViewModel));
            containerRegistry.RegisterDialog<CompetitionCopyView>();
            containerRegistry.RegisterDialog<CompetitorListView>();
            containerRegistry.RegisterDialog<TeamCompetitorListView>();
            containerRegistry.RegisterDialog<TeamCompetitorEditView>(nameof(TeamCompetitorEditViewModel));
            containerRegistry.RegisterDialog<ChampionshipListView>();
            containerRegistry.RegisterDialog<ChampionshipEditView>(nameof(ChampionshipEditViewModel));
            // The stage editor is opened by the name "AddChampionshipStageViewModel", which does
            // not match the name of its view.
            containerRegistry.RegisterDialog<ChampionshipStageEditView>(nameof(AddChampionshipStageViewModel));
            containerRegistry.RegisterDialog<ChampionshipStandingView>();
        }

        public void OnInitialized(IContainerProvider containerProvider)
        {
            // The view is resolved once, and the lambda hands the region that same instance every
            // time it asks for one.
            var view = containerProvider.Resolve<EventMenuView>();
            _registry.RegisterViewWithRegion(RegionNames.MainMenuRegion, () => view);
        }
    }
}
