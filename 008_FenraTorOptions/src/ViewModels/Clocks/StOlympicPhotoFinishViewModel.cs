/*
 * Edits the TCP remote address and port of a Swiss Timing photo-finish device, loading them from
 * its TcpClientPort and writing them back before the base save.
 */
using System.Windows.Controls;
using Prism.Commands;
using Prism.Services.Dialogs;
using FenraTor.Options.ViewModels.Support;
using FenraTor.Port.Concrete.IO;
using FenraTor.Port.Concrete.Protocols.PhotoFinish.SwissTiming;

namespace FenraTor.Options.ViewModels.Clocks;

public class StOlympicPhotoFinishViewModel : BaseClockViewModel<StOlympicPhotoFinish>
{
    private int _port;
    private string _address;
    /// <summary>
    /// Changes here do not re-query the save command, unlike in the optical view model, because
    /// CanExecuteSave always returns true.
    /// </summary>
    public int Port { get => _port; set => SetProperty( ref _port, value ); }

    public string Address { get => _address; set => SetProperty( ref _address, value ); }

    public StOlympicPhotoFinishViewModel( IDialogService dialogService ) : base( dialogService )
    {
    }

    protected override void Save()
    {
        if( TimingDevice.Port is TcpClientPort tcpPort )
        {
            tcpPort.RemotePort = _port;
            tcpPort.RemoteAddress = _address;
        }

        base.Save();
    }

    protected override bool CanExecuteSave()
    {
        // No check is made, so an empty address or port 0 can be saved.
        return true;
    }

    protected override void LoadClockOptions( StOlympicPhotoFinish timingDevice )
    {
        if( TimingDevice.Port is TcpClientPort tcpPort )
        {
            Address = tcpPort.RemoteAddress;
            Port = tcpPort.RemotePort;
        }
    }
}
