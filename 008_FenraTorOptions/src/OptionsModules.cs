// The options modules that 007 and 011 add to their catalogs: each puts its tab into the options dialog's
// region (014's OptionsView) and registers the dialogs its views open.
using Prism.Ioc;
using Prism.Modularity;
using Prism.Regions;
using FenraTor.Infrastructure;
using FenraTor.Options.ViewModels;
using FenraTor.Options.ViewModels.Clocks;
using FenraTor.Options.Views;
using FenraTor.Options.Views.Clocks;

namespace FenraTor.Options;

/// <summary>Adds the tab view to the options region; the region makes a new view each time the dialog opens.</summary>
public abstract class OptionsTabModule<TView> : IModule
{
    /// <summary>
    /// Empty by default, so a tab that opens no dialogs of its own registers nothing. Prism calls
    /// it before OnInitialized, so any type registered here can already be resolved when the tab's
    /// view is created.
    /// </summary>
    public virtual void RegisterTypes(IContainerRegistry containerRegistry)
    {
    }

    /// <summary>
    /// This is not virtual, so a subclass only chooses which view goes into the options region. The
    /// view is resolved from the container, so whatever it and its view model need must be
    /// registered by then.
    /// </summary>
    public void OnInitialized(IContainerProvider containerProvider)
        => containerProvider.Resolve<IRegionViewRegistry>().RegisterViewWithRegion(RegionNames.OptionsRegion, typeof(TView));
}

/// <summary>
/// It supplies just its view type and keeps the empty base RegisterTypes.
/// </summary>
public class GeneralOptionsModule : OptionsTabModule<GeneralOptionsView>
{
}

/// <summary>
/// Like the general tab, this module only adds its view.
/// </summary>
public class DatabaseOptionsModule : OptionsTabModule<DatabaseOptionsView>
{
}

/// <summary>
/// Like the general tab, this module only adds its view.
/// </summary>
public class ApiOptionsModule : OptionsTabModule<ApiOptionsView>
{
}

/// <summary>Registers each device's settings dialog under its view's type name (the names ClockDevices uses).</summary>
public class ClockOptionsModule : OptionsTabModule<ClockOptionsView>
{
    /// <summary>
    /// The base method is not called here; it registers nothing. These dialogs are therefore known
    /// before the clock tab's view is shown.
    /// </summary>
    public override void RegisterTypes(IContainerRegistry containerRegistry)
    {
        // With no name given, each dialog's name is its view class name. Renaming one of these
        // views changes the name that ClockDevices must ask for.
        containerRegistry.RegisterDialog<AlgeTimyUsbView, AlgeTimyUsbViewModel>();
        containerRegistry.RegisterDialog<AlgeTimySerialView, AlgeTimySerialViewModel>();
        containerRegistry.RegisterDialog<AlgeTimyUdpClientView, AlgeTimyUdpClientViewModel>();
        // AlgeTdC8001 runs on either one SerialPort or a MultiSerialPort. Each of the two TdC
        // dialogs is registered under its own view name.
        containerRegistry.RegisterDialog<AlgeTdCView, AlgeTdCViewModel>();
        containerRegistry.RegisterDialog<AlgeTdCMultiView, AlgeTdCMultiViewModel>();
        containerRegistry.RegisterDialog<FdsTBoxView, FdsTBoxViewModel>();
        containerRegistry.RegisterDialog<ResultTvTcpClientView, ResultTvTcpClientViewModel>();
        containerRegistry.RegisterDialog<X2ServerView, X2ServerViewModel>();
        containerRegistry.RegisterDialog<X2OpticalView, X2OpticalViewModel>();
        containerRegistry.RegisterDialog<AmbNetworkView, AmbNetworkViewModel>();
        containerRegistry.RegisterDialog<LifFileReaderView, LifFileReaderViewModel>();
        containerRegistry.RegisterDialog<LynxScoreboardStreamView, LynxScoreboardStreamViewModel>();
        containerRegistry.RegisterDialog<ScgDbReaderView, ScgDbReaderViewModel>();
        containerRegistry.RegisterDialog<SeikoDisplayBusView, SeikoDisplayBusViewModel>();
        containerRegistry.RegisterDialog<PelvaNorSerialView, PelvaNorSerialViewModel>();
        containerRegistry.RegisterDialog<PelvaNorTcpServerView, PelvaNorTcpServerViewModel>();
        containerRegistry.RegisterDialog<StQuantumSerialView, StQuantumSerialViewModel>();
        containerRegistry.RegisterDialog<StQuantumTcpClientView, StQuantumTcpClientViewModel>();
        containerRegistry.RegisterDialog<MicroGateRei2View, MicroGateRei2ViewModel>();
        containerRegistry.RegisterDialog<FenraTorTransponderServerView, FenraTorTransponderServerViewModel>();
        containerRegistry.RegisterDialog<UbidiumView, UbidiumViewModel>();
        containerRegistry.RegisterDialog<VantagePhotoView, VantagePhotoViewModel>();
        containerRegistry.RegisterDialog<StOlympicOpticalView, StOlympicOpticalViewModel>();
        containerRegistry.RegisterDialog<StOlympicTransponderView, StOlympicTransponderViewModel>();
        containerRegistry.RegisterDialog<StOlympicPhotoFinishView, StOlympicPhotoFinishViewModel>();
        containerRegistry.RegisterDialog<FenraTorCompetitionClockView, FenraTorCompetitionClockViewModel>();
        // It is registered the same way as the device dialogs, under its view's type name.
        containerRegistry.RegisterDialog<TrackDimensionsView, TrackDimensionsViewModel>();
    }
}
