/*
 * Edits the two serial connections of a device whose port is a MultiSerialPort, with one port name
 * and one baud rate for each connection. LoadClockOptions selects the stored values in four
 * collection views and copies them into the properties. It then hooks the views so that later
 * selections update those properties. Save writes the properties into the port before the base
 * save runs, and CanExecuteSave allows that only when both names are set and differ.
 */
using System.Linq;
using System.Windows.Data;
using Prism.Services.Dialogs;
using FenraTor.Port.Concrete.IO;
using FenraTor.Port.Concrete.Protocols.Competition.Alge;

namespace FenraTor.Options.ViewModels.Clocks;

public class AlgeTdCMultiViewModel : BaseClockViewModel<AlgeTdC8001>
{
    private string _com1Name;
    private string _com2Name;
    private int _com1BaudRate;
    private int _com2BaudRate;
    /// <summary>
    /// Only these four rates are offered. A stored rate outside them leaves its view with no
    /// selection, though the property still holds the stored value.
    /// </summary>
    private readonly int[] _baudRates = { 2400, 4800, 9600, 19200 };
    public AlgeTdCMultiViewModel(IDialogService dialogService) : base(dialogService)
    {
        // Each connection gets its own view over its own list, so the two selections move
        // independently. The port names are read once, when the view model is constructed.
        ComportCollection1 = new ListCollectionView(System.IO.Ports.SerialPort.GetPortNames().ToList());
        BaudrateCollection1 = new ListCollectionView(_baudRates.ToList());
        ComportCollection2 = new ListCollectionView(System.IO.Ports.SerialPort.GetPortNames().ToList());
        BaudrateCollection2 = new ListCollectionView(_baudRates.ToList());
    }
    public int Com1BaudRate
    {
        get => _com1BaudRate;
        set => SetProperty(ref _com1BaudRate, value);
    }

    public string Com1Name
    {
        get => _com1Name;
        // Only name changes re-check save availability, because CanExecuteSave looks at the names
        // alone.
        set => SetProperty(ref _com1Name, value, () => SaveCommand.RaiseCanExecuteChanged());
    }
    
    public int Com2BaudRate
    {
        get => _com2BaudRate;
        set => SetProperty(ref _com2BaudRate, value);
    }

    public string Com2Name
    {
        get => _com2Name;
        set => SetProperty(ref _com2Name, value, () => SaveCommand.RaiseCanExecuteChanged());
    }

    public ListCollectionView ComportCollection1 { get; }
    public ListCollectionView BaudrateCollection1 { get; }
    public ListCollectionView ComportCollection2 { get; }
    public ListCollectionView BaudrateCollection2 { get; }

    protected override void Save()
    {
        // For any other port type only base.Save runs, and the edited values are not written
        // anywhere.
        if (TimingDevice.Port is MultiSerialPort port)
        {
            port.BaudRate1 = Com1BaudRate;
            port.BaudRate2 = Com2BaudRate;
            port.PortName1 = Com1Name;
            port.PortName2 = Com2Name;
        }
        
        base.Save();
    }
    protected override void LoadClockOptions(AlgeTdC8001 timingDevice)
    {
        if (TimingDevice.Port is MultiSerialPort port)
        {
            ComportCollection1.MoveCurrentTo(port.PortName1);
            ComportCollection2.MoveCurrentTo(port.PortName2);
            BaudrateCollection1.MoveCurrentTo(port.BaudRate1);
            BaudrateCollection2.MoveCurrentTo(port.BaudRate2);
            // The stored values are kept, so a Save that changes one connection does not clear the
            // other; the handlers then follow later selections.
            (Com1Name, Com2Name, Com1BaudRate, Com2BaudRate) = (port.PortName1, port.PortName2, port.BaudRate1, port.BaudRate2);
            ComportCollection1.CurrentChanged += (sender, args) =>
            {
                Com1Name = (string) ComportCollection1.CurrentItem;
            };
            ComportCollection2.CurrentChanged += (sender, args) =>
            {
                Com2Name = (string) ComportCollection2.CurrentItem;
            };
            BaudrateCollection1.CurrentChanged += (sender, args) =>
            {
                Com1BaudRate = (int) BaudrateCollection1.CurrentItem;
            };
            BaudrateCollection2.CurrentChanged += (sender, args) =>
            {
                Com2BaudRate = (int) BaudrateCollection2.CurrentItem;
            };
        }
    }

    protected override bool CanExecuteSave()
    {
        // For example, "COM3" and "COM4" allow saving, while "COM3" for both connections, or an
        // empty second name, does not.
        return !string.IsNullOrEmpty(Com1Name) && !string.IsNullOrEmpty(Com2Name) && Com1Name != Com2Name;
    }
}
