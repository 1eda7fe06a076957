/*
 * Chooses the serial port name and baud rate of a Seiko display bus. Load copies the device's
 * SerialPort settings into Comport and BaudRate and positions both selection views, and save
 * writes the two values back to the port.
 */
using System.Collections.Generic;
using System.Windows.Data;
using Prism.Services.Dialogs;
using FenraTor.Options.ViewModels.Clocks;
using FenraTor.Port.Concrete.IO;
using FenraTor.Port.Concrete.Protocols.Competition.Seiko;

namespace FenraTor.Options.ViewModels.Clocks;

public class SeikoDisplayBusViewModel : BaseClockViewModel<SeikoDisplayBus>
{
    private readonly int[] _baudrates = { 4800, 9600, 19200, 38400, 57600, 115200, 230400 };

    public SeikoDisplayBusViewModel( IDialogService dialogService ) : base( dialogService )
    {
        // Port names are captured once here, so ports attached after the dialog opens are not
        // listed.
        ComportCollection = new ListCollectionView( new List<string>( System.IO.Ports.SerialPort.GetPortNames() ) );
        BaudRateCollection = new ListCollectionView( new List<int>( _baudrates ) );
    }

    /// <summary>
    /// Only the port name is checked; BaudRate stays 0 when the device has no SerialPort.
    /// </summary>
    protected override bool CanExecuteSave() => !string.IsNullOrEmpty( Comport );

    private int _baudRate;
    private string _comport;

    public string Comport
    {
        get => _comport;
        set => SetProperty( ref _comport, value, () => SaveCommand.RaiseCanExecuteChanged() );
    }

    public int BaudRate
    {
        get => _baudRate;
        set => SetProperty( ref _baudRate, value, () => SaveCommand.RaiseCanExecuteChanged() );
    }

    public ListCollectionView ComportCollection { get; }
    public ListCollectionView BaudRateCollection { get; }

    protected override void Save()
    {
        if( TimingDevice.Port is SerialPort port )
        {
            port.PortName = Comport;
            port.BaudRate = BaudRate;
        }

        base.Save();
    }

    protected override void LoadClockOptions( SeikoDisplayBus timingDevice )
    {
        if( timingDevice.Port is SerialPort port )
        {
            Comport = port.PortName;
            BaudRate = port.BaudRate;
            ComportCollection.MoveCurrentTo( port.PortName );
            BaudRateCollection.MoveCurrentTo( port.BaudRate );
        }

        // The handlers are attached after MoveCurrentTo, so the initial positioning cannot
        // overwrite the loaded values. A saved port that is no longer listed leaves the view with
        // no current item, while Comport keeps the saved name.
        ComportCollection.CurrentChanged += (sender, args) => { Comport = (string) ComportCollection.CurrentItem; };
        BaudRateCollection.CurrentChanged += (sender, args) => { BaudRate = (int) BaudRateCollection.CurrentItem; };
    }
}
