/*
 * Options for a network transponder device with three decoders (Finish500, Finish1000 and
 * Start1000), each with an address, start and passing offsets, and a start input. Every property
 * reads and writes the device directly, so edits reach the device as they are made and
 * LoadClockOptions has nothing to copy. The address setters validate their text and keep a
 * per-property error list. That list feeds INotifyDataErrorInfo and the Save command. Save itself
 * is the base class's initialize-and-close flow.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Prism.Commands;
using Prism.Services.Dialogs;
using FenraTor.Options.ViewModels;
using FenraTor.Options.ViewModels.Clocks;
using FenraTor.Port.Concrete.Protocols.Transponder.Amb;

namespace FenraTor.Options.ViewModels.Clocks
{
    public class AmbNetworkViewModel : BaseClockViewModel<AmbNetwork>, INotifyDataErrorInfo
    {
        /// <summary>
        /// Each decoder gets its own list instance for its start-input selector, but all three
        /// lists hold the same three choice objects.
        /// </summary>
        public List<AmbStartInput> Finish500StartInputChoices { get; set; }
        public List<AmbStartInput> Finish1000StartInputChoices { get; set; }
        public List<AmbStartInput> Start1000StartInputChoices { get; set; }

        /// <summary>
        /// Keys are property names, and a key exists only while that property has an error.
        /// </summary>
        private readonly Dictionary<string, ICollection<string>> _validationErrors = new Dictionary<string, ICollection<string>>();

        public AmbNetworkViewModel(IDialogService dialogService) : base(dialogService)
        {
            // The three selectable start channels, 9991 to 9993, with their display labels.
            var choices = new[]
            {
                new AmbStartInput { Channel = 9991, DisplayName = "Photocell 1 (9991)" },
                new AmbStartInput { Channel = 9992, DisplayName = "Photocell 2 / External Start (9992)" },
                new AmbStartInput { Channel = 9993, DisplayName = "Sync Input (9993)" }
            };
            Finish500StartInputChoices = new List<AmbStartInput>(choices);
            Finish1000StartInputChoices = new List<AmbStartInput>(choices);
            Start1000StartInputChoices = new List<AmbStartInput>(choices);
        }

        #region Validation

        private bool ValidateAddress(string address)
        {
            // Only the first two segments returned by AmbNetwork.GetSegmentsFromAddress are
            // checked: the first as a dotted IPv4 address, the second as an integer.
            var segments = AmbNetwork.GetSegmentsFromAddress(address);
            return ValidateIPv4(segments[0]) && int.TryParse(segments[1], out _);
        }

        private bool ValidateIPv4(string ipString)
        {
            if (string.IsNullOrWhiteSpace(ipString)) return false;

            var split = ipString.Split('.');
            if (split.Length != 4) return false;

            return split.All(value => byte.TryParse(value, out _));
        }

        #endregion

        #region Decoder Configuration Properties

        public string Finish500Address
        {
            get => TimingDevice.Finish500DecoderAddress;
            set
            {
                // Equal values return early, so no change or validation events are raised.
                if (TimingDevice.Finish500DecoderAddress == value) return;
                TimingDevice.Finish500DecoderAddress = value;
                RaisePropertyChanged(nameof(Finish500Address));

                // The old error is removed first, so a corrected address clears it. An empty or
                // whitespace address counts as valid.
                _validationErrors.Remove(nameof(Finish500Address));
                if (!string.IsNullOrWhiteSpace(value) && !ValidateAddress(value))
                    _validationErrors.Add(nameof(Finish500Address), new List<string> { "Invalid IP Address" });

                // This is raised after every real change, even when the error list ends up the
                // same, so the view and the Save button always re-check.
                RaiseErrorChanged(nameof(Finish500Address));
            }
        }

        public decimal Finish500StartOffset
        {
            get => TimingDevice.Finish500StartOffset;
            set
            {
                // Offsets are stored as entered, with no range check.
                if (TimingDevice.Finish500StartOffset == value) return;
                TimingDevice.Finish500StartOffset = value;
                RaisePropertyChanged(nameof(Finish500StartOffset));
            }
        }

        public decimal Finish500PassingOffset
        {
            get => TimingDevice.Finish500PassingOffset;
            set
            {
                if (TimingDevice.Finish500PassingOffset == value) return;
                TimingDevice.Finish500PassingOffset = value;
                RaisePropertyChanged(nameof(Finish500PassingOffset));
            }
        }

        /// <summary>
        /// Holds a channel number such as 9991. Nothing checks that it is one of the offered
        /// choices.
        /// </summary>
        public int Finish500StartInput
        {
            get => TimingDevice.Finish500StartInput;
            set
            {
                if (TimingDevice.Finish500StartInput == value) return;
                TimingDevice.Finish500StartInput = value;
                RaisePropertyChanged(nameof(Finish500StartInput));
            }
        }

        public string Finish1000Address
        {
            get => TimingDevice.Finish1000DecoderAddress;
            set
            {
                if (TimingDevice.Finish1000DecoderAddress == value) return;
                TimingDevice.Finish1000DecoderAddress = value;
                RaisePropertyChanged(nameof(Finish1000Address));

                // Same validation as Finish500Address, keyed by this property's name.
                _validationErrors.Remove(nameof(Finish1000Address));
                if (!string.IsNullOrWhiteSpace(value) && !ValidateAddress(value))
                    _validationErrors.Add(nameof(Finish1000Address), new List<string> { "Invalid IP Address" });

                RaiseErrorChanged(nameof(Finish1000Address));
            }
        }

        public decimal Finish1000StartOffset
        {
            get => TimingDevice.Finish1000StartOffset;
            set
            {
                if (TimingDevice.Finish1000StartOffset == value) return;
                TimingDevice.Finish1000StartOffset = value;
                RaisePropertyChanged(nameof(Finish1000StartOffset));
            }
        }

        public decimal Finish1000PassingOffset
        {
            get => TimingDevice.Finish1000PassingOffset;
            set
            {
                if (TimingDevice.Finish1000PassingOffset == value) return;
                TimingDevice.Finish1000PassingOffset = value;
                RaisePropertyChanged(nameof(Finish1000PassingOffset));
            }
        }

        public int Finish1000StartInput
        {
            get => TimingDevice.Finish1000StartInput;
            set
            {
                if (TimingDevice.Finish1000StartInput == value) return;
                TimingDevice.Finish1000StartInput = value;
                RaisePropertyChanged(nameof(Finish1000StartInput));
            }
        }

        public string Start1000Address
        {
            get => TimingDevice.Start1000DecoderAddress;
            set
            {
                if (TimingDevice.Start1000DecoderAddress == value) return;
                TimingDevice.Start1000DecoderAddress = value;
                RaisePropertyChanged(nameof(Start1000Address));

                // Same validation as Finish500Address, keyed by this property's name.
                _validationErrors.Remove(nameof(Start1000Address));
                if (!string.IsNullOrWhiteSpace(value) && !ValidateAddress(value))
                    _validationErrors.Add(nameof(Start1000Address), new List<string> { "Invalid IP Address" });

                RaiseErrorChanged(nameof(Start1000Address));
            }
        }

        public decimal Start1000StartOffset
        {
            get => TimingDevice.Start1000StartOffset;
            set
            {
                if (TimingDevice.Start1000StartOffset == value) return;
                TimingDevice.Start1000StartOffset = value;
                RaisePropertyChanged(nameof(Start1000StartOffset));
            }
        }

        public decimal Start1000PassingOffset
        {
            get => TimingDevice.Start1000PassingOffset;
            set
            {
                if (TimingDevice.Start1000PassingOffset == value) return;
                TimingDevice.Start1000PassingOffset = value;
                RaisePropertyChanged(nameof(Start1000PassingOffset));
            }
        }

        public int Start1000StartInput
        {
            get => TimingDevice.Start1000StartInput;
            set
            {
                if (TimingDevice.Start1000StartInput == value) return;
                TimingDevice.Start1000StartInput = value;
                RaisePropertyChanged(nameof(Start1000StartInput));
            }
        }

        #endregion

        #region BaseClockViewModel Implementation

        /// <summary>
        /// Empty because every property above reads the device directly. The base class refreshes
        /// all bindings after this call.
        /// </summary>
        protected override void LoadClockOptions(AmbNetwork timingDevice)
        {
        }

        /// <summary>
        /// Example: three null addresses concatenate to an empty string, so Save stays disabled
        /// until at least one decoder address is entered.
        /// </summary>
        protected override bool CanExecuteSave()
        {
            // The view asks before the dialog hands over the device.
            return TimingDevice != null && !HasErrors &&
                   !string.IsNullOrEmpty(Finish500Address + Finish1000Address + Start1000Address);
        }

        #endregion

        #region INotifyDataErrorInfo

        /// <summary>
        /// Every address edit passes through here, so the Save button re-queries CanExecuteSave
        /// after each validation change.
        /// </summary>
        private void RaiseErrorChanged(string propertyName)
        {
            ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
            SaveCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// An empty or unknown name returns null, because only property-level errors are kept.
        /// </summary>
        public IEnumerable GetErrors(string propertyName)
        {
            if (string.IsNullOrEmpty(propertyName) || !_validationErrors.ContainsKey(propertyName))
                return null;
            return _validationErrors[propertyName];
        }

        /// <summary>
        /// Any entry counts as an error, since entries are added only for invalid addresses.
        /// </summary>
        public bool HasErrors => _validationErrors.Any();
        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        #endregion

        /// <summary>
        /// ToString returns DisplayName, so a selector without a display path shows the label.
        /// </summary>
        public class AmbStartInput
        {
            public int Channel { get; set; }
            public string DisplayName { get; set; }
            public override string ToString() => DisplayName;
        }
    }
}
