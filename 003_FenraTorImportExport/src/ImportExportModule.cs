/*
 * Wires the import/export feature into a Prism application backed by Unity. The constructor keeps
 * the region registry, container and application context and sets the GemBox spreadsheet license;
 * Prism then calls RegisterTypes to register services and named dialogs, and OnInitialized
 * afterwards to place the import and export menus in the file menu region. The results API client
 * is built by a factory, so its host and key are read from the application context when it is
 * resolved, not when the module loads.
 */
namespace FenraTor.ImportExport
{
    using API.Client;
    using GemBox.Spreadsheet;
    using Prism.Ioc;
    using Prism.Modularity;
    using Prism.Regions;
    using Unity;
    using Views;
    using Infrastructure;
    using Infrastructure.Interfaces;
    using DAL.Abstract;
    using DAL.Services;
    using Services;
    using ViewModels;

    /// <summary>
    /// The module for the ImportExport project.
    /// </summary>
    public partial class ImportExportModule : IModule
    {
        /// <summary>
        /// Used directly for the factory registration, which IContainerRegistry is not used for
        /// here.
        /// </summary>
        private readonly IUnityContainer _container;
        /// <summary>
        /// Source of the spreadsheet license, API host and API key.
        /// </summary>
        private readonly IFenraTorContext _appContext;
        private readonly IRegionViewRegistry _regionViewRegistry;

        /// <summary>
        /// Initializes a new instance of the <see cref="ImportExportModule"/> class.
        /// </summary>
        /// <param name="registry">The <see cref="IRegionViewRegistry"/>.</param>
        /// <param name="container">The <see cref="IUnityContainer"/>.</param>
        /// <param name="appContext">The <see cref="IFenraTorContext"/>.</param>
        public ImportExportModule(
            IRegionViewRegistry registry,
            IUnityContainer container,
            IFenraTorContext appContext)
        {
            this._regionViewRegistry = registry;
            this._container = container;
            this._appContext = appContext;

            // The license is static and process-wide; setting it here puts it in place before any
            // dialog loads or saves a spreadsheet.
            SpreadsheetInfo.SetLicense(appContext.GemboxSpreadsheetLicense);
        }

        /// <summary>
        /// Registers the services the menus use and every dialog they open, under the names the
        /// view models pass to the dialog service.
        /// </summary>
        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            // A Unity factory without a lifetime manager runs on each resolve, so a host or key
            // changed in the application context applies to clients resolved after the change.
            this._container.RegisterFactory<IResultApiClient>(this.CreateResultApiClient);
            // Store and file dialogs are transient, a new instance per resolve, while the transfer
            // service below is a singleton whose instance and state every consumer shares.
            containerRegistry.Register<ITransponderInventoryStore, TransponderInventoryStore>();
            containerRegistry.Register<ITransponderFileDialogs, TransponderFileDialogs>();
            containerRegistry.RegisterSingleton<ITransponderTransferService, TransponderTransferService>();

            // Each dialog is keyed by its view model's type name, so the string a view model
            // passes to IDialogService must match; renaming a view model class changes its key.
            containerRegistry.RegisterDialog<ImportSkatersView, ImportSkatersViewModel>(nameof(ImportSkatersViewModel));
            containerRegistry.RegisterDialog<ImportCompetitorsView, ImportCompetitorsViewModel>(nameof(ImportCompetitorsViewModel));
            containerRegistry.RegisterDialog<ImportAgeCategoryView, ImportAgeCategoriesViewModel>(nameof(ImportAgeCategoriesViewModel));
            containerRegistry.RegisterDialog<ImportApiView, ImportApiViewModel>(nameof(ImportApiViewModel));
            containerRegistry.RegisterDialog<ImportScgView, ImportScgViewModel>(nameof(ImportScgViewModel));
            containerRegistry.RegisterDialog<ImportVitesseEventView, ImportVitesseEventViewModel>(nameof(ImportVitesseEventViewModel));
            containerRegistry.RegisterDialog<ImportVitesseStartListView, ImportVitesseStartListViewModel>(nameof(ImportVitesseStartListViewModel));
            containerRegistry.RegisterDialog<ExportSkatersView, ExportSkatersViewModel>(nameof(ExportSkatersViewModel));
            containerRegistry.RegisterDialog<ExportPulseLogView, ExportPulseLogViewModel>(nameof(ExportPulseLogViewModel));
            containerRegistry.RegisterDialog<ExportFinishLynxView, ExportFinishLynxViewModel>(nameof(ExportFinishLynxViewModel));
            containerRegistry.RegisterDialog<ExportTimingReportView, ExportTimingReportViewModel>(nameof(ExportTimingReportViewModel));
        }

        /// <summary>
        /// See <see cref="IModule.OnInitialized"/>.
        /// </summary>
        public void OnInitialized(IContainerProvider containerProvider)
        {
            // Both menus go into the same region, and the ViewSortHint values on the views ("01"
            // import, "02" export) set their order; the lambdas defer resolving each view until
            // the region needs it.
            this._regionViewRegistry.RegisterViewWithRegion(
                RegionNames.FileMenuRegion,
                () => containerProvider.Resolve<ImportMenuView>());
            this._regionViewRegistry.RegisterViewWithRegion(
                RegionNames.FileMenuRegion,
                () => containerProvider.Resolve<ExportMenuView>());
        }

        /// <summary>
        /// Creates the client for the results API using the configured host and key.
        /// </summary>
        /// <param name="container">The <see cref="IUnityContainer"/>.</param>
        /// <returns>The <see cref="ResultApiClient"/>.</returns>
        private object CreateResultApiClient(IUnityContainer container)
        {
            var baseUrl = string.IsNullOrEmpty(this._appContext.ApiServerHost)
                ? null
                : "https://" + this._appContext.ApiServerHost;

            // The key is read at each factory call, like the host.
            return new ResultApiClient(this._appContext.ApiKey, baseUrl, null);
        }
    }
}
