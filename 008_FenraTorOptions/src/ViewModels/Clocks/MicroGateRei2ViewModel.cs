/*
 * Edits a Microgate Rei2 timing device: the serial port name, the baud rate and the list of
 * trigger inputs with their channels. Inputs are wrapped in editable copies so that edits stay in
 * the view model until Save. Save writes the port settings and replaces the device inputs with the
 * edited ones before the base save. On load the port is closed, and its saved settings are
 * selected in the lists and assigned through the properties. A nested validation rule keeps each
 * input's IsValid flag in line with whether its channel is used once, and CanExecuteSave reads
 * those flags.
 */
using Prism.Commands;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Data;
using FenraTor.Port.Concrete.IO;
using FenraTor.Port.Concrete.Protocols.Optical;
using FenraTor.Port.Concrete.Protocols.Optical.Microgate;
using FenraTor.Options.ViewModels.Support;

namespace FenraTor.Options.ViewModels.Clocks
{
    public class MicroGateRei2ViewModel : BaseClockViewModel<Rei2> 
    {
        private string _comport;
        private int _baudRate;
        /// <summary>
        /// Baud rates offered for selection, including the higher rates 115200 and 230400.
        /// </summary>
        private readonly int[] _baudRates = { 4800, 9600, 19200, 38400, 57600, 115200, 230400};

        //We'll work on a copy of the inputs list to make live binding simpler...
        private readonly List<EditableTriggerInput<Rei2Input, Channel>> _inputs = new List<EditableTriggerInput<Rei2Input, Channel>>();

        #region Constructor

        public MicroGateRei2ViewModel(IDialogService dialogService) : base(dialogService)
        {
            // Port names are read once, when the view model is built; ports attached later do not
            // appear.
            ComportCollection = new ListCollectionView(new List<string>(System.IO.Ports.SerialPort.GetPortNames()));
            BaudRateCollection = new ListCollectionView(new List<int>(_baudRates));
        }

        #endregion

        #region Properties

        public string Comport
        {
            get { return _comport; }
            set
            {
                SetProperty<string>(ref _comport, value, () => { SaveCommand.RaiseCanExecuteChanged(); });
            }
        }

        public int BaudRate
        {
            get { return _baudRate; }
            set { SetProperty<int>(ref _baudRate, value); }
        }

        public ListCollectionView Inputs { get; private set; }

        public ListCollectionView BaudRateCollection { get; set; }

        public ListCollectionView ComportCollection { get; set; }

        #endregion

        #region Save / CanSave

        protected override bool CanExecuteSave()
        {
            // An empty input list passes the All check, so in that case only the port name is
            // required.
            return _inputs.All(x => x.IsValid) && !string.IsNullOrEmpty(Comport);
        }

        protected override void Save()
        {
            var port = TimingDevice.Port as SerialPort;
            if (port != null)
            {
                port.PortName = Comport;
                port.BaudRate = BaudRate;
            }

            // Cleared and refilled from the editable copies, which keeps their order.
            TimingDevice.Inputs.Clear();
            foreach (var input in _inputs)
                TimingDevice.Inputs.Add(input.Input);

            base.Save();
        }

        #endregion

        #region LoadClockOptions

        protected override void LoadClockOptions(Rei2 timingDevice)
        {
            foreach (var input in timingDevice.Inputs)
                _inputs.Add(new EditableTriggerInput<Rei2Input, Channel>(input));

            // The view is built over the same list, so rows edited in it change the entries that
            // Save reads.
            Inputs = new ListCollectionView(_inputs);

            //close the curren port
            var rawSerialPort = timingDevice.Port as SerialPort;
            if (rawSerialPort != null)
            {
                timingDevice.Port.Close();
                ComportCollection.MoveCurrentTo(rawSerialPort.PortName);
                BaudRateCollection.MoveCurrentTo(rawSerialPort.BaudRate);
                // Assigned through the setters, which notify the view and re-check Save; the saved
                // name is used whether or not it appears among the ports found at construction.
                Comport = rawSerialPort.PortName;
                BaudRate = rawSerialPort.BaudRate;
            }

            // Handlers are attached after the initial selection; the saved port values are
            // assigned to the properties directly above.
            ComportCollection.CurrentChanged += (sender, args) => { Comport = (string)ComportCollection.CurrentItem; };
            BaudRateCollection.CurrentChanged += (sender, args) => { BaudRate = (int)BaudRateCollection.CurrentItem; };
        }

        #endregion

        #region Validation

        public TriggerInputValidationRule GetValidationRule()
        {
            return new TriggerInputValidationRule(this);
        }

        public class TriggerInputValidationRule : ValidationRule
        {
            private readonly MicroGateRei2ViewModel _viewModel;

            public TriggerInputValidationRule(MicroGateRei2ViewModel viewModel) : base(ValidationStep.UpdatedValue, true)
            {
                _viewModel = viewModel;
            }

            /// <summary>
            /// Checks the single edited row of a binding group; other values pass unchecked.
            /// Example: with channels 1, 2, 2, the edited row on 2 becomes invalid. The loop then
            /// marks every input whose channel is used once as valid. So changing one of the two
            /// rows from 2 to 3 clears the flag on the row left on 2. Rows that still share a
            /// channel, other than the edited one, keep their old flag.
            /// </summary>
            public override ValidationResult Validate(object value, CultureInfo cultureInfo)
            {
                var bindingGroup = value as BindingGroup;
                if (bindingGroup == null || bindingGroup.Items.Count != 1)
                {
                    return ValidationResult.ValidResult;
                }

                var input = (value as BindingGroup).Items[0] as EditableTriggerInput<Rei2Input, Channel>;
                var result = new ValidationResult(true, null);

                if (_viewModel._inputs.Count(x => x.Channel == input.Channel) > 1)
                    result = new ValidationResult(false, "Channel can only be assigned once");


                input.IsValid = result.IsValid;
                foreach (var other in _viewModel._inputs)
                    if (_viewModel._inputs.Count(x => x.Channel == other.Channel) == 1)
                        other.IsValid = true;

                _viewModel.SaveCommand.RaiseCanExecuteChanged();
                return result;
            }
        }

        #endregion
    }
}
