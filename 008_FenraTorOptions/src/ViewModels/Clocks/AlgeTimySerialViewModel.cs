/*
 * Alge Timy options for a serial connection. The constructor lists the machine's port names and a
 * fixed set of baud rates. On load, the port's current settings are preselected, and later
 * selection changes flow into Comport and BaudRate. Save writes both onto the port before the
 * shared save reinitializes the device.
 */
using System.Collections.Generic;
using System.Windows.Data;
using Prism.Services.Dialogs;
using FenraTor.Port.Concrete.IO;
using FenraTor.Port.Concrete.Protocols.Optical.Alge;

namespace FenraTor.Options.ViewModels.Clocks
{
    public class AlgeTimySerialViewModel : AlgeTimyBaseViewModel
    {
        private int _baudRate;
        private string _comport;
        /// <summary>
        /// Only these rates are offered in the baud rate list.
        /// </summary>
        private readonly int[] _baudRates = { 4800, 9600, 19200, 38400, 57600, 115200, 230400 };

        public AlgeTimySerialViewModel(IDialogService dialogService) : base(dialogService)
        {
            ComportCollection = new ListCollectionView(new List<string>(System.IO.Ports.SerialPort.GetPortNames()));
            BaudRateCollection = new ListCollectionView(new List<int>(_baudRates));
        }

        protected override void LoadClockOptions(AlgeTimy timingDevice)
        {
            // The base runs first: it closes the port and loads the inputs before the serial
            // settings are read.
            base.LoadClockOptions(timingDevice);

            if (timingDevice.Port is SerialPort serialPort)
            {
                Comport = serialPort.PortName;
                BaudRate = serialPort.BaudRate;
                // The selection is moved before the CurrentChanged handlers are attached, so
                // preselecting does not fire them.
                ComportCollection.MoveCurrentTo(serialPort.PortName);
                BaudRateCollection.MoveCurrentTo(serialPort.BaudRate);
            }

            ComportCollection.CurrentChanged += (sender, args) =>
            {
                Comport = (string)ComportCollection.CurrentItem;
            };

            BaudRateCollection.CurrentChanged += (sender, args) =>
            {
                BaudRate = (int)BaudRateCollection.CurrentItem;
            };
        }

        public string Comport
        {
            get { return _comport; }
            set { SetProperty(ref _comport, value); }
        }

        public int BaudRate
        {
            get { return _baudRate; }
            set { SetProperty(ref _baudRate, value); }
        }

        public ListCollectionView ComportCollection { get; }
        public ListCollectionView BaudRateCollection { get; }

        protected override void Save()
        {
            // The settings are applied before base.Save, so Initialize uses the new port name and
            // rate.
            if (TimingDevice.Port is SerialPort serialPort)
            {
                serialPort.PortName = Comport;
                serialPort.BaudRate = BaudRate;
            }

            base.Save();
        }
    }
}
