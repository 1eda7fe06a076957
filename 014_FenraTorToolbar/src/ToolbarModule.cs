/*
 * Prism module for the toolbar. RegisterTypes maps the open-event and options dialog views to
 * their view models under string names, and OnInitialized resolves one ToolbarView and attaches it
 * to the toolbar region. Prism calls RegisterTypes before OnInitialized, so both dialogs are
 * registered before the toolbar that opens them is shown.
 */
using Prism.Ioc;
using Prism.Modularity;
using Prism.Regions;
using FenraTor.Infrastructure;
using FenraTor.Toolbar.Views;
using Unity;

namespace FenraTor.Toolbar
{
    public class ToolbarModule : IModule
    {
        private readonly IUnityContainer _container;
        private readonly IRegionViewRegistry _regionViewRegistry;

        public ToolbarModule(IRegionViewRegistry registry, IUnityContainer container)
        {
            _regionViewRegistry = registry;
            _container = container;
        }

        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            // Registered under the names ToolbarViewModel opens them by.
            containerRegistry.RegisterDialog<OpenEventView, ViewModels.OpenEventViewModel>("OpenEventViewModel");
            containerRegistry.RegisterDialog<OptionsView, ViewModels.OptionsViewModel>("OptionsViewModel");
        }

        public void OnInitialized(IContainerProvider containerProvider)
        {
            var view = containerProvider.Resolve<ToolbarView>();

            // The lambda returns the same resolved instance every time the region asks, so the
            // region always gets this one toolbar view.
            _regionViewRegistry.RegisterViewWithRegion(RegionNames.ToolbarRegion, () => view);
        }
    }

}
