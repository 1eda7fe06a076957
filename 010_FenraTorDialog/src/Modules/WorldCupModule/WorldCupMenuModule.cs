/*
 * A Prism module that, on initialization, resolves the World Cup menu view once and registers it
 * with the main menu region.
 */
using Prism.Modularity;
using Prism.Regions;
using FenraTor.Infrastructure;
using System.Windows.Controls;
using IContainerProvider = Prism.Ioc.IContainerProvider;
using IModule = Prism.Modularity.IModule;

namespace FenraTor.Dialog.Modules.WorldCupModule;

public partial class WorldCupMenuModule : IModule
{
    private readonly IRegionViewRegistry _registry;

    public WorldCupMenuModule(IRegionViewRegistry registry) => _registry = registry;

    public void OnInitialized(IContainerProvider containerProvider)
    {
        var view = containerProvider.Resolve<WorldCupMenuView>();
        // The lambda returns the same resolved instance every time the region asks for it, instead
        // of resolving a new view.
        _registry.RegisterViewWithRegion(RegionNames.MainMenuRegion, () => view);
    }
}
