// The view model UbidiumView is built with (PelvaNor Ubidium client).
using Prism.Services.Dialogs;
using FenraTor.Port.Concrete.Protocols.Transponder;
using FenraTor.Port.Concrete.Protocols.Transponder.PelvaNor;

namespace FenraTor.Options.ViewModels.Clocks;

/// <summary>Edits the Ubidium's address and loops.</summary>
public class UbidiumViewModel : LoopsClockViewModel<UbidiumClient>
{
    private string _hostName;

    public UbidiumViewModel(IDialogService dialogService) : base(dialogService)
    {
    }

    /// <summary>
    /// CanExecuteSave depends on HostName, so each change re-queries SaveCommand.
    /// </summary>
    public string HostName { get => _hostName; set => SetProperty(ref _hostName, value, () => SaveCommand.RaiseCanExecuteChanged()); }

    protected override List<TransponderLoop> DeviceLoops(UbidiumClient device) => device.Loops;

    /// <summary>
    /// Save needs a non-blank host and every loop row to be valid.
    /// </summary>
    protected override bool CanExecuteSave() => !string.IsNullOrWhiteSpace(HostName) && base.CanExecuteSave();

    protected override void Save()
    {
        // The host and the loops are written to the device before the base Save runs.
        TimingDevice.IpAddress = HostName;
        SaveLoops();
        base.Save();
    }

    protected override void LoadClockOptions(UbidiumClient timingDevice)
    {
        // The grid is rebuilt from the device's own loop list.
        HostName = timingDevice.IpAddress;
        LoadLoops(timingDevice);
    }
}
