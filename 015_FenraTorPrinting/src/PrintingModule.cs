/*
 * Prism module that wires the printing feature into the application. Its constructor applies the
 * GemBox.Document license taken from the application context. RegisterTypes registers the print
 * dialog and its window with the container. OnInitialized places the printing menu view in the
 * main menu region, resolving it from the container when the region asks for it.
 */
using Prism.Ioc;
using Prism.Modularity;
using Prism.Regions;
using FenraTor.Infrastructure;
using FenraTor.Infrastructure.Interfaces;
using Unity;
using IRegionViewRegistry = Prism.Regions.IRegionViewRegistry;

namespace FenraTor.Printing
{
    public class PrintingModule : IModule
    {
        private readonly IUnityContainer      _container;
        private readonly IRegionViewRegistry _regionViewRegistry;

        public PrintingModule(IRegionViewRegistry registry, IUnityContainer container, IFenraTorContext appContext)
        {
            _regionViewRegistry = registry;
            _container          = container;

            // The license is set in the constructor, so it is in place before Prism calls
            // RegisterTypes or OnInitialized.
            GemBox.Document.ComponentInfo.SetLicense(appContext.GemboxDocumentLicense);
        }

        /// <summary>
        /// The print dialog and the window it opens in, under the names PrintingMenuViewModel passes.
        /// </summary>
        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            containerRegistry.RegisterDialog<MainPrintView>();
            containerRegistry.RegisterDialogWindow<PrintingDialogWindow>(nameof(PrintingDialogWindow));
        }

        public void OnInitialized(IContainerProvider containerProvider)
        {
            _regionViewRegistry.RegisterViewWithRegion(RegionNames.MainMenuRegion, () => containerProvider.Resolve<PrintingMenuView>());
        }
    }
}
