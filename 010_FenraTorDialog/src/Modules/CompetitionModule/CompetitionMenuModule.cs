/*
 * Prism module for the competition area. RegisterTypes puts the competition services and dialogs
 * into the container. Prism calls RegisterTypes before OnInitialized, and OnInitialized then
 * places the competition menu item into the main menu region.
 */
using Prism.Ioc;
using Prism.Modularity;
using Prism.Regions;
using FenraTor.Infrastructure;
using FenraTor.Infrastructure.CompetitionInformation;
using FenraTor.Dialog.Modules.CompetitionModule.ResultEditor;
using FenraTor.Dialog.Modules.CompetitionModule.ViewModels;
using FenraTor.Dialog.Modules.CompetitionModule.Views;
using System.Windows.Controls;
using Unity;

namespace FenraTor.Dialog.Modules.CompetitionModule
{
    public class CompetitionMenuModule : IModule
    {
        private readonly IUnityContainer _container;
        private readonly IRegionViewRegistry _registry;

        public CompetitionMenuModule(IUnityContainer container, IRegionViewRegistry registry)
        {
            _container = container;
            _registry = registry;
        }

        /// <summary>
        /// Dialogs under the names the menu, the launcher, the draw and the editor open them by.
        /// </summary>
        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            // A singleton, so every consumer resolved from the container shares one launcher
            // instance.
            containerRegistry.RegisterSingleton<IConditionEditorLauncher, ConditionEditorLauncher>();
            // Registered without a lifetime, so each resolve creates a new interaction object.
            containerRegistry.Register<IResultEditorInteraction, ResultEditorInteraction>();
            containerRegistry.RegisterDialog<ConditionListView, ConditionListViewModel>();
            containerRegistry.RegisterDialog<SelectCompetitionDrawView, SelectCompetitionDrawViewModel>();
            // Registered under the view model's type name, so callers must open it by that string
            // and not by the view name. The other dialogs keep Prism's default key, which is the
            // view type name, as used by the menu's ShowDialog calls.
            containerRegistry.RegisterDialog<CapNumberDistributionView, CapNumberDistributionViewModel>(nameof(CapNumberDistributionViewModel));
            containerRegistry.RegisterDialog<AssignTranspondersView, AssignTranspondersViewModel>();
            containerRegistry.RegisterDialog<ResultEditorView>();
            containerRegistry.RegisterDialog<ResultEditorDecisionView>();
        }

        public void OnInitialized(IContainerProvider containerProvider)
        {
            // The menu view is resolved once here, and the region factory returns that same
            // instance every time it is invoked.
            var view = containerProvider.Resolve<CompetitionMenuView>();
            _registry.RegisterViewWithRegion(RegionNames.MainMenuRegion, () => view);
        }
    }

}
