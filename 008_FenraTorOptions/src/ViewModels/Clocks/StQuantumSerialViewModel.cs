/*
 * Edits the options of a StQuantum clock reached over a serial line: port name, baud rate, use of
 * the system running clock and the trigger inputs. LoadClockOptions fills bindable properties from
 * the device and wraps each input in an EditableTriggerInput. Save writes them back, and
 * CanExecuteSave gates the save command. The nested rule from GetValidationRule checks one edited
 * row against all rows and keeps the IsValid flags that CanExecuteSave reads.
 */
using Prism.Services.Dialogs;
using FenraTor.Port.Concrete.IO;
using FenraTor.Port.Concrete.Protocols.Optical.Alge;
using FenraTor.Port.Concrete.Protocols.Optical.SwissTiming;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Data;
using FenraTor.Options.ViewModels.Support;

namespace FenraTor.Options.ViewModels.Clocks
{
    public class StQuantumSerialViewModel : BaseClockViewModel<StQuantum>
    {
        private int _baudRate;
        private string _comport;
        private bool _useSystemRunningTime;
        /// <summary>
        /// Fixed choices for BaudRateCollection; a stored rate that is not in this list is still
        /// copied into BaudRate on load.
        /// </summary>
        private readonly int[] _baudRates = { 4800, 9600, 19200, 38400, 57600, 115200, 230400 };
        private readonly List<EditableTriggerInput<AlgeInput, Channel>> _inputs = new List<EditableTriggerInput<AlgeInput, Channel>>();

        public StQuantumSerialViewModel(IDialogService dialogService) : base(dialogService)
        {
            // Port names are read once, when the view model is built.
            ComportCollection = new ListCollectionView(new List<string>(System.IO.Ports.SerialPort.GetPortNames()));
            BaudRateCollection = new ListCollectionView(new List<int>(_baudRates));
        }

        protected override void LoadClockOptions(StQuantum timingDevice)
        {
            foreach (AlgeInput input in TimingDevice.Inputs)
            {
                _inputs.Add(new EditableTriggerInput<AlgeInput, Channel>(input));
            }
            Inputs = new ListCollectionView(_inputs);

            // Only a serial port is closed and copied; otherwise Comport stays null and
            // CanExecuteSave returns false.
            SerialPort serial = TimingDevice.Port as SerialPort;
            if (serial != null)
            {
                TimingDevice.Port.Close();
                // MoveCurrentTo runs before the CurrentChanged handlers are attached, so Comport
                // and BaudRate are filled here from the stored port.
                ComportCollection.MoveCurrentTo(serial.PortName);
                BaudRateCollection.MoveCurrentTo(serial.BaudRate);
                Comport = serial.PortName;
                BaudRate = serial.BaudRate;
            }
            UseSystemRunningTime = TimingDevice.UseSystemRunningClock;

            // Attached after the initial selection, so later a user's choice sets Comport and
            // re-checks whether Save is allowed.
            ComportCollection.CurrentChanged += (sender, args) => Comport = (string)ComportCollection.CurrentItem;

            BaudRateCollection.CurrentChanged += (sender, args) => BaudRate = (int)BaudRateCollection.CurrentItem;
        }

        public ListCollectionView Inputs { get; set; }

        public string Comport
        {
            get => _comport;
            // Only the port name re-checks the save command, since CanExecuteSave tests it but not
            // the baud rate.
            set => SetProperty(ref _comport, value, () => SaveCommand.RaiseCanExecuteChanged());
        }

        public int BaudRate
        {
            get => _baudRate;
            set => SetProperty(ref _baudRate, value);
        }
        public bool UseSystemRunningTime
        {
            get => _useSystemRunningTime;
            set => SetProperty(ref _useSystemRunningTime, value);
        }

        public ListCollectionView BaudRateCollection { get; set; }

        public ListCollectionView ComportCollection { get; set; }

        protected override void Save()
        {
            SerialPort serial = TimingDevice.Port as SerialPort;
            if (serial != null)
            {
                serial.PortName = Comport;
                serial.BaudRate = BaudRate;
            }

            TimingDevice.UseSystemRunningClock = _useSystemRunningTime;
            // The device list is emptied and then refilled from the wrappers, in their current
            // order.
            TimingDevice.Inputs.Clear();
            foreach (EditableTriggerInput<AlgeInput, Channel> listItem in _inputs)
            {
                TimingDevice.Inputs.Add(listItem.Input);
            }

            base.Save();
        }

        protected override bool CanExecuteSave()
        {
            return _inputs.All(x => x.IsValid) && !string.IsNullOrEmpty(Comport);
        }

        public TriggerInputValidationRule GetValidationRule()
        {
            return new TriggerInputValidationRule(this);
        }

        public class TriggerInputValidationRule : ValidationRule
        {
            private readonly StQuantumSerialViewModel _viewModel;

            /// <summary>
            /// Checks committed values and also runs when the target is updated from the source, so
            /// rows are checked when first shown.
            /// </summary>
            public TriggerInputValidationRule(StQuantumSerialViewModel viewModel) : base(ValidationStep.CommittedValue, true)
            {
                _viewModel = viewModel;
            }

            public override ValidationResult Validate(object value, CultureInfo cultureInfo)
            {
                var bindingGroup = value as BindingGroup;
                // Only a group with exactly one row is checked; anything else passes.
                if (bindingGroup == null || bindingGroup.Items.Count != 1)
                {
                    return ValidationResult.ValidResult;
                }

                var input = (value as BindingGroup).Items[0] as EditableTriggerInput<AlgeInput, Channel>;
                var result = new ValidationResult(true, null);
                // The count includes the edited row, so a count above one means another row shares
                // its channel.
                if (_viewModel._inputs.Count(x => x.Channel == input.Channel) > 1)
                {
                    result = new ValidationResult(false, "Channel can only be assigned once");
                }

                input.IsValid = result.IsValid;
                // Clears the flag of invalid rows whose channel is now unique. Example: rows A and
                // B on channel 1 were both flagged; moving B to channel 2 makes B valid above, and
                // this loop then sets A valid.
                foreach (var other in _viewModel._inputs.Where(x => !x.IsValid && _viewModel._inputs.Count(y => y.Channel == x.Channel) == 1))
                {
                    other.IsValid = true;
                }
                // The changed flags feed CanExecuteSave.
                _viewModel.SaveCommand.RaiseCanExecuteChanged();
                return result;
            }
        }
    }
}
