/*
 * Extends the PelvaNor loop editor with serial port settings. Load first fills the loops through
 * the base, then selects the port's saved name and baud rate in the lists and assigns them to the
 * properties. Only afterwards does it hook the lists' CurrentChanged events, so later selections
 * flow into Comport and BaudRate. Save writes both values to the serial port, then lets the base
 * copy the loops and finish saving.
 */
using System.Collections.Generic;
using Prism.Services.Dialogs;
using FenraTor.Port.Concrete.IO;
using FenraTor.Port.Concrete.Protocols.Transponder.PelvaNor;
using System.Windows.Data;

namespace FenraTor.Options.ViewModels.Clocks
{
    public class PelvaNorSerialViewModel : PelvaNorBaseViewModel
    {
        #region Fields

        private int _baudRate;
        private string _comport;
        private readonly int[] _baudRates = { 4800, 9600, 19200, 38400, 57600, 115200, 230400 };
       
        #endregion

        #region Constructor

        public PelvaNorSerialViewModel(IDialogService dialogService)
            : base(dialogService)
        {
            // Port names are read once here; ports attached later are not listed.
            ComportCollection = new ListCollectionView(new List<string>(System.IO.Ports.SerialPort.GetPortNames()));
            BaudRateCollection = new ListCollectionView(new List<int>(_baudRates));
        }

        #endregion

        #region Properties

        public string Comport
        {
            get { return _comport; }
            // The base save check looks only at the loops, so this setter does not refresh Save.
            set { SetProperty<string>(ref _comport, value); }
        }

        public int BaudRate
        {
            get { return _baudRate; }
            set { SetProperty<int>(ref _baudRate, value); }
        }

        #endregion

        #region LoadClockOptions

        protected override void LoadClockOptions(PelvaNorImporter timingDevice)
        {
            base.LoadClockOptions(timingDevice);

            var rawSerialPort = TimingDevice.Port as SerialPort;
            if (rawSerialPort != null)
            {
                ComportCollection.MoveCurrentTo(rawSerialPort.PortName);
                BaudRateCollection.MoveCurrentTo(rawSerialPort.BaudRate);
                Comport = rawSerialPort.PortName;
                BaudRate = rawSerialPort.BaudRate;
            }

            // Attached whether or not the device uses a serial port, so selections are tracked in
            // either case.
            ComportCollection.CurrentChanged += (sender, args) => { Comport = (string)ComportCollection.CurrentItem; };
            BaudRateCollection.CurrentChanged += (sender, args) => { BaudRate = (int)BaudRateCollection.CurrentItem; };
        }

        #endregion

        #region Save / CanSave

        protected override void Save()
        {
            var port = TimingDevice.Port as SerialPort;
            if (port != null)
            {
                port.PortName = Comport;
                port.BaudRate = BaudRate;
            }

            base.Save();
        }

        #endregion

        public ListCollectionView ComportCollection { get; }
        public ListCollectionView BaudRateCollection { get; }
    }
}
