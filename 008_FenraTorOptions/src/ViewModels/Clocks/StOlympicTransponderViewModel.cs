/*
 * Edits a Swiss Timing transponder's TCP remote endpoint and its loops. Loops are wrapped as
 * editable rows on load. Save writes the address and port to the device's TcpClientPort, replaces
 * the device's loop list with the rows' loops, and then calls the base save.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Controls;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using FenraTor.Options.ViewModels.Support;
using FenraTor.Port.Concrete.IO;
using FenraTor.Port.Concrete.Protocols.Transponder;
using FenraTor.Port.Concrete.Protocols.Transponder.SwissTiming;

namespace FenraTor.Options.ViewModels.Clocks;

public class StOlympicTransponderViewModel : BaseClockViewModel<StOlympicTransponder>
{
    #region Private Fields

    private int _port;
    private string _address;
    #endregion Private Fields

    #region Properties

    /// <summary>
    /// Port and Address changes do not re-query the save command, because CanExecuteSave looks only
    /// at the loops.
    /// </summary>
    public int Port { get => _port; set => SetProperty( ref _port, value ); }

    public string Address { get => _address; set => SetProperty( ref _address, value ); }
    public BindingList<EditableTransponderLoop> Loops { get; }
    #endregion Properties

    #region Constructor

    public StOlympicTransponderViewModel( IDialogService dialogService ) : base( dialogService )
    {
        // AllowNew lets a bound grid append rows to the list.
        Loops = new BindingList<EditableTransponderLoop>
        {
            AllowNew = true
        };
    }

    #endregion Constructor

    #region Protected Methods

    protected override bool CanExecuteSave()
    {
        // Loops is set in the constructor, so the result is whether every loop is valid, and an
        // empty list passes.
        return Loops?.All( x => x.IsValid ) ?? true;
    }

    protected override void Save()
    {
        if( TimingDevice.Port is TcpClientPort tcpPort )
        {
            tcpPort.RemotePort = _port;
            tcpPort.RemoteAddress = _address;
        }

        //Update the original transponder loops
        TimingDevice.Loops.Clear();

        TimingDevice.Loops.AddRange( Loops.Select( x => x.Loop ) );

        base.Save();
    }

    protected override void LoadClockOptions( StOlympicTransponder timingDevice )
    {
        foreach( TransponderLoop loop in timingDevice.Loops )
        {
            Loops.Add( new EditableTransponderLoop( loop ) );
        }

        if( TimingDevice.Port is TcpClientPort tcpPort )
        {
            Address = tcpPort.RemoteAddress;
            Port = tcpPort.RemotePort;
        }
    }
    #endregion Protected Methods
}
