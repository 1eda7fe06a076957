using Prism.Ioc;
using Prism.Modularity;
using Prism.Regions;
using FenraTor.Infrastructure;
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

        public void OnInitialized(IContainerProvider containerProvider)
        {
            // The view is resolved once, and the region receives this same instance each time it
            // asks for it.
            var view = containerProvider.Resolve<EventMenuView>();
            _registry.RegisterViewWithRegion(RegionNames.MainMenuRegion, () => view);
        }
    }
}
