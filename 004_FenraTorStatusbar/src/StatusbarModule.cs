/*
 * Plugs the status bar into the Prism shell: the view model is registered as a container type, and
 * the status region gets a factory that resolves the view, injecting that view model.
 */
using Prism.Ioc;
using Prism.Modularity;
using Prism.Regions;
using FenraTor.Statusbar.Views;
using Unity;
using FenraTor.Infrastructure;

namespace FenraTor.Statusbar
{
    public class StatusbarModule : IModule
    {
        private readonly IUnityContainer _container;
        private readonly IRegionViewRegistry _regionViewRegistry;
        public StatusbarModule(IRegionViewRegistry registry, IUnityContainer container)
        {
            _regionViewRegistry = registry;
            _container = container;
        }

        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            containerRegistry.Register<ViewModels.StatusbarViewModel>();
        }

        public void OnInitialized(IContainerProvider containerProvider)
        {
            // The lambda defers resolution until the region asks for its view.
            _regionViewRegistry.RegisterViewWithRegion(
                RegionNames.StatusRegion,
                () => containerProvider.Resolve<StatusbarView>());
        }
    }
}
