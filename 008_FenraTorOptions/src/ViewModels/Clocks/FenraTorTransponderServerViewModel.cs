/*
 * Lets the user edit a transponder server's TCP listening port and its list of loops. LocalPort
 * reads and writes straight through to the device's TcpServerPort. Loops are copied into editable
 * wrappers on load and copied back on save, replacing the device's list.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Linq;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using FenraTor.Options.ViewModels.Clocks;
using FenraTor.Options.ViewModels.Support;
using FenraTor.Port.Concrete.IO;
using FenraTor.Port.Concrete.Protocols.Transponder;
using FenraTor.Port.Concrete.Protocols.Transponder.FenraTor;
namespace FenraTor.Options.ViewModels.Clocks;

public class FenraTorTransponderServerViewModel : BaseClockViewModel<FenraTorTransponderServer>, INotifyDataErrorInfo
{
    private TcpServerPort TcpPort => TimingDevice?.Port as TcpServerPort;

    public int LocalPort
    {
        // Shows 0 when the device is missing or its port is not a TcpServerPort, and the setter
        // then ignores input.
        get => TcpPort?.LocalPort ?? 0;
        set
        {
            if( TcpPort == null || TcpPort?.LocalPort == value ) return;
            if( TcpPort != null ) TcpPort.LocalPort = value;
            RaisePropertyChanged( nameof(LocalPort) );
        }
    }

    public FenraTorTransponderServerViewModel( IDialogService dialogService ) : base( dialogService )
    {
        Loops = new BindingList<EditableTransponderLoop>
        {
            AllowNew = true
        };
    }

    protected override void LoadClockOptions( FenraTorTransponderServer timingDevice )
    {
        timingDevice.Loops.ForEach( loop => Loops.Add( new EditableTransponderLoop( loop ) ) );
    }

    protected override bool CanExecuteSave()
    {
        // An empty loop list passes, since All returns true when there are no items.
        return Loops?.All( x => x.IsValid ) ?? !HasErrors;
    }

    protected override void Save()
    {
        // Clearing first makes the device list mirror the grid, so removed rows are dropped and
        // added rows are kept.
        TimingDevice.Loops.Clear();

        TimingDevice.Loops.AddRange( Loops.Select( x => x.Loop ) );
        base.Save();
    }

    public BindingList<EditableTransponderLoop> Loops { get; }

    public IEnumerable GetErrors( string propertyName )
    {
        return Enumerable.Empty<object>();
    }

    public bool HasErrors { get; }
    public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;
}
