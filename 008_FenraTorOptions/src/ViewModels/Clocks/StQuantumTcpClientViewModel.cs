/*
 * Edits the options of a StQuantum clock reached as a TCP client: remote address and port, use of
 * the system running clock and the trigger inputs. LoadClockOptions fills the properties from the
 * device, and Save writes them back. CanExecuteSave gates the save command on valid input rows and
 * a usable address and port. Input rows are validated by the nested rule from GetValidationRule,
 * whose IsValid flags CanExecuteSave reads.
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
    public class StQuantumTcpClientViewModel : BaseClockViewModel<StQuantum>
    {
        /// <summary>
        /// These defaults stay when the device's port is not a TcpClientPort; the empty address
        /// keeps Save disabled until one is entered.
        /// </summary>
        private int _port = 4003;
        private string _address = "";
        private bool _useSystemRunningTime;
        private readonly List<EditableTriggerInput<AlgeInput, Channel>> _inputs = new List<EditableTriggerInput<AlgeInput, Channel>>();

        public int Port
        {
            get => _port;
            // Address and Port both re-check the save command because CanExecuteSave tests each of
            // them.
            set => SetProperty(ref _port, value, () => SaveCommand.RaiseCanExecuteChanged());
        }

        public string Address
        {
            get => _address;
            set => SetProperty(ref _address, value, () => SaveCommand.RaiseCanExecuteChanged());
        }

        public bool UseSystemRunningTime
        {
            get => _useSystemRunningTime;
            set => SetProperty(ref _useSystemRunningTime, value);
        }

        public ListCollectionView Inputs { get; set; }

        public StQuantumTcpClientViewModel(IDialogService dialogService) : base(dialogService)
        {
        }

        protected override void Save()
        {
            TcpClientPort tcp = TimingDevice.Port as TcpClientPort;
            if (tcp != null)
            {
                // Written only when the device's port is a TcpClientPort; the running-clock flag
                // and the inputs are saved either way.
                tcp.RemotePort = _port;
                tcp.RemoteAddress = _address;
            }

            TimingDevice.UseSystemRunningClock = _useSystemRunningTime;
            TimingDevice.Inputs.Clear();
            foreach (EditableTriggerInput<AlgeInput, Channel> listItem in _inputs)
            {
                TimingDevice.Inputs.Add(listItem.Input);
            }

            base.Save();
        }

        protected override bool CanExecuteSave()
        {
            // Example: a non-empty address with port 4003 passes; port 0 or an empty address makes
            // it false even when every row is valid.
            return _inputs.All(x => x.IsValid) && !string.IsNullOrEmpty(Address) && Port > 0;
        }

        protected override void LoadClockOptions(StQuantum timingDevice)
        {
            foreach (AlgeInput input in TimingDevice.Inputs)
            {
                _inputs.Add(new EditableTriggerInput<AlgeInput, Channel>(input));
            }
            Inputs = new ListCollectionView(_inputs);
            UseSystemRunningTime = timingDevice.UseSystemRunningClock;
            TcpClientPort tcp = TimingDevice.Port as TcpClientPort;
            if (tcp != null)
            {
                // The connection is closed while editing, and the stored address and port replace
                // the defaults; setting them also re-checks the save command.
                TimingDevice.Port.Close();
                Address = tcp.RemoteAddress;
                Port = tcp.RemotePort;
            }
        }

        public TriggerInputValidationRule GetValidationRule()
        {
            return new TriggerInputValidationRule(this);
        }

        public class TriggerInputValidationRule : ValidationRule
        {
            private readonly StQuantumTcpClientViewModel _viewModel;

            public TriggerInputValidationRule(StQuantumTcpClientViewModel viewModel) : base(ValidationStep.CommittedValue, true)
            {
                _viewModel = viewModel;
            }

            public override ValidationResult Validate(object value, CultureInfo cultureInfo)
            {
                var bindingGroup = value as BindingGroup;
                // Anything other than a group with exactly one row passes without touching any
                // flags.
                if (bindingGroup == null || bindingGroup.Items.Count != 1)
                {
                    return ValidationResult.ValidResult;
                }

                // Within one group, several rows with the same channel are all marked invalid;
                // changing one row re-checks that row and clears the flag of rows whose channel is no longer shared.
                var input = (value as BindingGroup).Items[0] as EditableTriggerInput<AlgeInput, Channel>;
                var result = new ValidationResult(true, null);
                if (_viewModel._inputs.Count(x => x.Channel == input.Channel) > 1)
                {
                    result = new ValidationResult(false, "Channel can only be assigned once");
                }

                input.IsValid = result.IsValid;
                // Example: rows A and B were both flagged on channel 1; moving B to channel 2
                // validates B above, leaves channel 1 with one row, and this loop sets A valid.
                foreach (var other in _viewModel._inputs.Where(x => !x.IsValid && _viewModel._inputs.Count(y => y.Channel == x.Channel) == 1))
                {
                    other.IsValid = true;
                }
                // Re-checks the save command because the flags just changed feed CanExecuteSave.
                _viewModel.SaveCommand.RaiseCanExecuteChanged();
                return result;
            }
        }
    }
}
