/*
 * Edits the port name and baud rate of a device whose port is a serial port. LoadClockOptions
 * selects the stored values in two collection views, copies them into the properties and hooks the
 * views so later selections update them. Save writes the properties into the port before the base
 * save runs.
 */
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Windows.Data;
using Prism.Events;
using Prism.Ioc;
using Prism.Regions;
using Prism.Services.Dialogs;
using FenraTor.Port.Concrete.Protocols.Competition.Alge;

namespace FenraTor.Options.ViewModels.Clocks;

public class AlgeTdCViewModel : BaseClockViewModel<AlgeTdC8001>
{
    private int _baudRate;
    private string _comport;
    /// <summary>
    /// A stored rate outside these four leaves the baud rate view with no selection, while BaudRate
    /// still keeps the stored value.
    /// </summary>
    private readonly int[] _baudRates = [2400, 4800, 9600, 19200];

    public AlgeTdCViewModel(IDialogService dialogService) : base(dialogService)
    {
        ComportCollection = new ListCollectionView(System.IO.Ports.SerialPort.GetPortNames().ToList());
        BaudrateCollection = new ListCollectionView(_baudRates.ToList());
    }

    public int BaudRate
    {
        get => _baudRate;
        set => SetProperty(ref _baudRate, value);
    }

    public string Comport
    {
        get => _comport;
        // Raises the save check on each name change, since the name alone decides whether saving
        // is allowed.
        set => SetProperty(ref _comport, value, () => SaveCommand.RaiseCanExecuteChanged());
    }

    public ListCollectionView ComportCollection { get; }
    public ListCollectionView BaudrateCollection { get; }

    protected override void Save()
    {
        // The as-cast yields null for any other port type, and then only base.Save runs.
        var port = TimingDevice.Port as FenraTor.Port.Concrete.IO.SerialPort;
        if (port is not null)
        {
            port.PortName = Comport;
            port.BaudRate = BaudRate;
        }
        base.Save();
    }

    protected override void LoadClockOptions(AlgeTdC8001 timingDevice)
    {
        var port = TimingDevice.Port as FenraTor.Port.Concrete.IO.SerialPort;
        if (port is not null)
        {
            ComportCollection.MoveCurrentTo(port.PortName);
            BaudrateCollection.MoveCurrentTo(port.BaudRate);
            // The stored values are kept, so Save can run and writes them back unless the user
            // picks others; the handlers then follow later selections.
            Comport = port.PortName;
            BaudRate = port.BaudRate;
            ComportCollection.CurrentChanged += (sender, args) =>
            {
                Comport = (string) ComportCollection.CurrentItem;
            };
            BaudrateCollection.CurrentChanged += (sender, args) =>
            {
                BaudRate = (int) BaudrateCollection.CurrentItem;
            };
        }
    }

    protected override bool CanExecuteSave()
    {
        // The baud rate is not checked, so only a null or empty port name blocks saving.
        return !string.IsNullOrEmpty(Comport);
    }
}
