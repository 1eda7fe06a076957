/*
 * Registers the database list and edit dialogs and the record detail views with the container,
 * then puts the database menu into the main menu region. Prism calls RegisterTypes before
 * OnInitialized, so every dialog the menu can open is already registered by the time the menu
 * appears.
 */
using System.Windows;
using System.Windows.Controls;

using Prism.Ioc;
using Prism.Modularity;
using Prism.Regions;

using FenraTor.Infrastructure;
using FenraTor.Dialog.Modules.DatabaseModule.ViewModels;
using FenraTor.Dialog.Modules.DatabaseModule.Views;

using Unity;

namespace FenraTor.Dialog.Modules.DatabaseModule;

public class DatabaseMenuModule : IModule
{
    private readonly IUnityContainer _container;
    private readonly IRegionViewRegistry _registry;

    /// <summary>
    /// The region registry is kept so that OnInitialized can add the menu once the module has
    /// started.
    /// </summary>
    public DatabaseMenuModule(
        IRegionViewRegistry registry,
        IUnityContainer container)
    {
        _registry = registry;
        _container = container;
    }

    /// <summary>
    /// Each list dialog is registered under its view name (as the menu opens it), each edit dialog
    /// under its view model's name (as the lists open it), the record details for navigation.
    /// </summary>
    public void RegisterTypes(IContainerRegistry containerRegistry)
    {
        containerRegistry.RegisterDialog<SeasonListView>();
        containerRegistry.RegisterDialog<SeasonEditView>(nameof(SeasonEditViewModel));
        containerRegistry.RegisterDialog<EventListView>();
        containerRegistry.RegisterDialog<EventEditView>(nameof(EventEditViewModel));
        containerRegistry.RegisterDialog<TrackListView>();
        containerRegistry.RegisterDialog<TrackEditView>(nameof(TrackEditViewModel));
        containerRegistry.RegisterDialog<OfficialListView>();
        containerRegistry.RegisterDialog<OfficialEditView>(nameof(OfficialEditViewModel));
        containerRegistry.RegisterDialog<SkaterListView>();
        containerRegistry.RegisterDialog<SkaterEditView>(nameof(SkaterEditViewModel));
        containerRegistry.RegisterDialog<AgeCategoryListView>();
        containerRegistry.RegisterDialog<AgeCategoryEditView>(nameof(AgeCategoryEditViewModel));
        // Personal bests, transponders and records have list dialogs only, and no edit dialog is
        // registered for them here.
        containerRegistry.RegisterDialog<PersonalBestListView>();
        containerRegistry.RegisterDialog<TransponderListView>();
        containerRegistry.RegisterDialog<RecordListView>();
        // The record details are registered as navigation targets to be shown inside a region, not
        // as dialogs.
        containerRegistry.RegisterForNavigation<IndividualRecordDetailView>();
        containerRegistry.RegisterForNavigation<TeamRecordDetailView>();
    }

    public void OnInitialized(IContainerProvider containerProvider)
    {
        // The menu is resolved once, and the region factory returns that same instance each time
        // it is called.
        var view = containerProvider.Resolve<DatabaseMenuView>();
        _registry.RegisterViewWithRegion(
            RegionNames.MainMenuRegion,
            () => view);
    }
}
