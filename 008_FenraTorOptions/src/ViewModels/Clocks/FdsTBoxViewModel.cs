/*
 * Edits the settings of an FdsTBox timing device: the serial port name, the baud rate and the list
 * of trigger inputs with their channels. LoadClockOptions closes the device port, copies its
 * settings into fields and into the selection lists, and wraps each device input in an editable
 * copy. Save writes these back before the base save runs. The nested validation rule checks an
 * edited input row against all the others so that no channel is used twice, and it keeps the
 * IsValid flags that CanExecuteSave reads up to date.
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
using FenraTor.Port.Concrete.Protocols.Optical.Alge;
using FenraTor.Port.Concrete.Protocols.Optical.Fds;
using FenraTor.Options.ViewModels.Support;

namespace FenraTor.Options.ViewModels.Clocks
{
    public class FdsTBoxViewModel : BaseClockViewModel<FdsTBox> 
    {
        private int _baudRate;
        private string _comport;
        /// <summary>
        /// Fixed choices offered for the baud rate; the saved rate is selected in this list when
        /// options load.
        /// </summary>
        private readonly int[] _baudRates = { 4800, 9600, 19200, 38400, 57600 };
        /// <summary>
        /// Editable wrappers around the device inputs; edits land here and reach the device only in
        /// Save.
        /// </summary>
        private readonly List<EditableTriggerInput<AlgeInput, Channel>> _inputs = new List<EditableTriggerInput<AlgeInput, Channel>>();

        #region Constructor

        public FdsTBoxViewModel(IDialogService dialogService)
            : base(dialogService)
        {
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
                SetProperty<string>(ref _comport, value);
                // Save depends on a non-empty port name, so the command must re-check whenever the
                // name changes.
                SaveCommand.RaiseCanExecuteChanged();
            }
        }

        public int BaudRate
        {
            get { return _baudRate; }
            set { SetProperty<int>(ref _baudRate, value); }
        }

        public ListCollectionView Inputs { get; private set; }

        public ListCollectionView ComportCollection { get; }

        public ListCollectionView BaudRateCollection { get; }

        #endregion

        #region Save / CanSave

        protected override void Save()
        {
            var port = TimingDevice.Port as RawSerialPort;
            if (port != null)
            {
                port.PortName = Comport;
                port.BaudRate = BaudRate;
            }

            // The device list is cleared and refilled from the editable copies in their current
            // order.
            TimingDevice.Inputs.Clear();
            TimingDevice.Priority = _clockPriority;
            foreach (var input in _inputs)
                TimingDevice.Inputs.Add(input.Input);
            
            base.Save();
        }

        protected override bool CanExecuteSave()
        {
            // Saving needs a chosen port and every input marked valid; an empty input list counts
            // as all valid.
            if (!string.IsNullOrEmpty(Comport))
            {
                return _inputs.All(x => x.IsValid);
            }

            return false;
        }

        #endregion

        #region LoadClockOptions

        protected override void LoadClockOptions(FdsTBox timingDevice)
        {
            //close the curren port
            timingDevice.Port.Close();

            //Load port settings
            var rawSerialPort = TimingDevice.Port as RawSerialPort;
            if (rawSerialPort != null)
            {
                // The saved values are selected first and the fields are set directly, so loading
                // raises no change notifications. The CurrentChanged handlers are attached
                // afterwards so that later user selections flow into Comport and BaudRate.
                ComportCollection.MoveCurrentTo(rawSerialPort.PortName);
                BaudRateCollection.MoveCurrentTo(rawSerialPort.BaudRate);
                _comport = rawSerialPort.PortName;
                _baudRate = rawSerialPort.BaudRate;
                ComportCollection.CurrentChanged += (sender, args) => { Comport = (string)ComportCollection.CurrentItem; };
                BaudRateCollection.CurrentChanged += (sender, args) => { BaudRate = (int)BaudRateCollection.CurrentItem; };
            }

            foreach (var input in timingDevice.Inputs)
                _inputs.Add(new EditableTriggerInput<AlgeInput, Channel>(input));

            Inputs = new ListCollectionView(_inputs);
        }

        #endregion

        #region Validation

        public TriggerInputValidationRule GetValidationRule()
        {
            return new TriggerInputValidationRule(this);
        }

        public class TriggerInputValidationRule : ValidationRule
        {
            private readonly FdsTBoxViewModel _viewModel;

            /// <summary>
            /// Runs after the value is written back to the source, and also when the target is
            /// updated.
            /// </summary>
            public TriggerInputValidationRule(FdsTBoxViewModel viewModel) : base(ValidationStep.UpdatedValue, true)
            {
                _viewModel = viewModel;
            }

            /// <summary>
            /// Checks one edited row; anything other than a binding group with exactly one item
            /// passes. Example: with inputs on channels 1, 2, 2, the edited row on 2 fails. If that
            /// row is later moved to 3, the other row on 2 is now alone, so the loop below resets
            /// it to valid. Save is refreshed at the end so it follows the new flags.
            /// </summary>
            public override ValidationResult Validate(object value, CultureInfo cultureInfo)
            {
                var bindingGroup = value as BindingGroup;
                if (bindingGroup == null || bindingGroup.Items.Count != 1)
                {
                    return ValidationResult.ValidResult;
                }

                var input = (value as BindingGroup).Items[0] as EditableTriggerInput<AlgeInput, Channel>;
                var result = new ValidationResult(true, null);

                if (_viewModel._inputs.Count(x => x.Channel == input.Channel) > 1)
                    result = new ValidationResult(false,"Channel can only be assigned once");


                input.IsValid = result.IsValid;
                foreach (var other in _viewModel._inputs.Where(x => !x.IsValid && _viewModel._inputs.Count(y => y.Channel == x.Channel) == 1))
                    other.IsValid = true;

                _viewModel.SaveCommand.RaiseCanExecuteChanged();
                return result;
            }
        }

        #endregion
    }
}
