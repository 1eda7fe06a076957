// The view model VantagePhotoView is built with (KNSB Vantage photo finish over TCP).
using Prism.Services.Dialogs;
using FenraTor.Port.Concrete.IO;
using FenraTor.Port.Concrete.Protocols.PhotoFinish.KNSB;

namespace FenraTor.Options.ViewModels.Clocks;

/// <summary>Edits the TCP address and port the Vantage photo finish is reached on.</summary>
public class VantagePhotoViewModel : BaseClockViewModel<VantagePhoto>
{
    private int _port;
    private string _address;

    public VantagePhotoViewModel(IDialogService dialogService) : base(dialogService)
    {
    }

    public int Port { get => _port; set => SetProperty(ref _port, value); }
    public string Address { get => _address; set => SetProperty(ref _address, value); }

    protected override bool CanExecuteSave() => true;

    protected override void Save()
    {
        // The device accepts only a TCP client port.
        var tcpPort = (TcpClientPort)TimingDevice.Port;
        tcpPort.RemotePort = _port;
        tcpPort.RemoteAddress = _address;
        base.Save();
    }

    protected override void LoadClockOptions(VantagePhoto timingDevice)
    {
        var tcpPort = (TcpClientPort)timingDevice.Port;
        Address = tcpPort.RemoteAddress;
        Port = tcpPort.RemotePort;
    }
}
