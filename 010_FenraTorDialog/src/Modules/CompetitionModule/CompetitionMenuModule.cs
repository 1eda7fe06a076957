using Prism.Ioc;
using Prism.Modularity;
using Prism.Regions;
using FenraTor.Infrastructure;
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
        /// One view instance is resolved up front, and the region receives that same instance every
        /// time it asks.
        /// </summary>
        public void OnInitialized(IContainerProvider containerProvider)
        {
            var view = containerProvider.Resolve<CompetitionMenuView>();
            _registry.RegisterViewWithRegion(RegionNames.MainMenuRegion, () => view);
        }
    }

}
