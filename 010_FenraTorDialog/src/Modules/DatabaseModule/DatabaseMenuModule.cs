using System.Windows;
using System.Windows.Controls;

using Prism.Ioc;
using Prism.Modularity;
using Prism.Regions;

using FenraTor.Infrastructure;

using Unity;

namespace FenraTor.Dialog.Modules.DatabaseModule;

public class DatabaseMenuModule : IModule
{
    private readonly IUnityContainer _container;
    private readonly IRegionViewRegistry _registry;

    public DatabaseMenuModule(
        IRegionViewRegistry registry,
        IUnityContainer container)
    {
        _registry = registry;
        _container = container;
    }

    /// <summary>
    /// One view instance is resolved here, and the region is always handed that same instance.
    /// </summary>
    public void OnInitialized(IContainerProvider containerProvider)
    {
        var view = containerProvider.Resolve<DatabaseMenuView>();
        _registry.RegisterViewWithRegion(
            RegionNames.MainMenuRegion,
            () => view);
    }
}
