/*
 * Edits the local UDP listening port of a competition clock. The port is read from the device's
 * UdpClientPort on load, kept in a bounded field, and written back on save before the base save
 * runs.
 */
using Prism.Commands;
using Prism.Services.Dialogs;
using FenraTor.Options.ViewModels.Clocks;
using FenraTor.Port.Concrete.IO;

namespace FenraTor.Options.ViewModels.Clocks;

public sealed class FenraTorCompetitionClockViewModel : BaseClockViewModel<Port.Concrete.Protocols.Competition.Scg.FenraTorCompetitionClock>
{
    /// <summary>
    /// Stays 2410 when the device's port is not a UdpClientPort, because LoadClockOptions then
    /// leaves it alone.
    /// </summary>
    private int _localPort = 2410;

    public FenraTorCompetitionClockViewModel(IDialogService dialogService) : base(dialogService)
    {
    }

    public int LocalPort
    {
        get => _localPort;
        set => SetProperty( ref _localPort, value, () => SaveCommand.RaiseCanExecuteChanged() );
    }

    protected override bool CanExecuteSave()
    {
        int localPort = LocalPort;
        // Accepts 1 through 65535, the UDP port range, so both 0 and 65536 disable saving.
        return localPort > 0 && localPort <= 65535;
    }

    protected override void Save()
    {
        if( TimingDevice.Port is UdpClientPort udpPort )
        {
            udpPort.LocalPort = LocalPort;

            //Reset the remote host to avoid old choices from the provider
            udpPort.RemoteAddress = string.Empty;
            udpPort.RemotePort = 0;
        }
        
        base.Save();
    }

    protected override void LoadClockOptions(Port.Concrete.Protocols.Competition.Scg.FenraTorCompetitionClock timingDevice)
    {
        if(timingDevice.Port is UdpClientPort udpPort)
        {
            LocalPort = udpPort.LocalPort;
        }
    }
}
