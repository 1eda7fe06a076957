// The view model X2ServerView is built with (MYLAPS X2 transponder server).
using Prism.Services.Dialogs;
using FenraTor.Port.Concrete.Protocols.Transponder;
using FenraTor.Port.Concrete.Protocols.Transponder.Mylaps;

namespace FenraTor.Options.ViewModels.Clocks;

/// <summary>Edits the X2 server's host, credentials and loops.</summary>
public class X2ServerViewModel : LoopsClockViewModel<X2Server>
{
    private string _hostName;
    private string _userName;
    private string _password;

    public X2ServerViewModel(IDialogService dialogService) : base(dialogService)
    {
    }

    /// <summary>
    /// Unlike the Ubidium, a blank host does not disable Save: only the loop rows' validity from
    /// LoopsClockViewModel does, and these setters do not re-query SaveCommand.
    /// </summary>
    public string HostName { get => _hostName; set => SetProperty(ref _hostName, value); }
    public string UserName { get => _userName; set => SetProperty(ref _userName, value); }
    public string Password { get => _password; set => SetProperty(ref _password, value); }

    protected override List<TransponderLoop> DeviceLoops(X2Server device) => device.Loops;

    protected override void Save()
    {
        // Host and credentials are written straight to the device, and then the grid's loops
        // replace the device's loops, in grid order.
        TimingDevice.HostName = HostName;
        TimingDevice.UserName = UserName;
        TimingDevice.Password = Password;
        SaveLoops();
        base.Save();
    }

    protected override void LoadClockOptions(X2Server timingDevice)
    {
        // LoadLoops clears the grid first, so loading twice does not duplicate rows.
        HostName = timingDevice.HostName;
        UserName = timingDevice.UserName;
        Password = timingDevice.Password;
        LoadLoops(timingDevice);
    }
}
