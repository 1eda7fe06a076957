using Prism.Ioc;
using Prism.Modularity;
using FenraTor.RaceController.Services;
using System.Windows;
using Unity;

namespace FenraTor.RaceController
{

  public partial class RaceControllerModule : IModule
  {
    public RaceControllerModule(IUnityContainer container)
    {
      _container = container;
    }
    public void OnInitialized(IContainerProvider containerProvider)
    {
      // Resolved here rather than in the constructor, so the view manager is only built once every
      // module's types are registered.
      IRaceViewManager raceViewManager = containerProvider.Resolve<IRaceViewManager>();
      raceViewManager.SetupRaceView();
    }
    /// <summary>
    /// The Unity container behind Prism, for the factory registrations in RegisterTypes.
    /// </summary>
    private readonly IUnityContainer _container;

  }
}
