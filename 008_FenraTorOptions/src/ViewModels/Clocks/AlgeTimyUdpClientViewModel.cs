/*
 * Alge Timy options for a UDP connection, with the address field validated through
 * INotifyDataErrorInfo. The remote address and local port are read from the port on load. The
 * address setter records an error when the text is not an IP address and normalizes the text when
 * it is. Save is blocked while that error or any invalid input row remains. On Save both values go
 * onto the port before the shared save reinitializes the device.
 */
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Resources;
using System.Runtime.CompilerServices;
using Prism.Services.Dialogs;
using FenraTor.Port.Concrete.IO;
using FenraTor.Port.Concrete.Protocols.Optical.Alge;
using FenraTor.Options.Resources.I18N;

namespace FenraTor.Options.ViewModels.Clocks
{
    public sealed class AlgeTimyUdpClientViewModel : AlgeTimyBaseViewModel, INotifyDataErrorInfo
    {
        private int _localPort;
        private string _timyIpAddress;
        private readonly Dictionary<string, List<string>> _errors = new Dictionary<string, List<string>>();
        private readonly ResourceManager _rm = new ResourceManager(typeof(Strings));

        public AlgeTimyUdpClientViewModel(IDialogService dialogService) : base(dialogService)
        {
        }

        protected override void LoadClockOptions(AlgeTimy timingDevice)
        {
            base.LoadClockOptions(timingDevice);
            // The port must be a UdpClientPort here. The fields are set directly, so no validation
            // or notification runs until the base class refreshes all bindings.
            var udpPort = (UdpClientPort)TimingDevice.Port;

            _timyIpAddress = udpPort.RemoteAddress;
            _localPort = udpPort.LocalPort;
        }

        public string TimyIpAddress
        {
            get { return _timyIpAddress; }
            set
            {
                if (value == _timyIpAddress)
                    return;

                // The raw text is stored even when invalid, so the box keeps what was typed.
                _timyIpAddress = value;

                if (!IPAddress.TryParse(value, out var ip))
                {
                    var propertyErrors = new List<string>
                        {
                            _rm.GetString("InvalidIpAddressError")
                        };
                    // CallerMemberName supplies TimyIpAddress as the error key.
                    SetErrors(propertyErrors);
                }
                else
                {
                    _timyIpAddress = ip.ToString();
                    ClearErrors();
                }

                SaveCommand.RaiseCanExecuteChanged();
                RaisePropertyChanged(nameof(TimyIpAddress));
            }
        }

        public int LocalPort
        {
            get { return _localPort; }
            set
            {
                if (value == _localPort)
                    return;

                _localPort = value;
                RaisePropertyChanged(nameof(LocalPort));
            }
        }

        /// <summary>
        /// An empty name returns every property's error list; an unknown name returns null.
        /// </summary>
        public IEnumerable GetErrors([CallerMemberName] string propertyName = "")
        {
            if (string.IsNullOrEmpty(propertyName))
            {
                return _errors.Values;
            }
            else
            {
                return _errors.ContainsKey(propertyName) ? _errors[propertyName] : null;
            }
        }

        public bool HasErrors => _errors.Any();
        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        /// <summary>
        /// Requires both valid input rows from the base and no address error.
        /// </summary>
        protected override bool CanExecuteSave()
        {
            return base.CanExecuteSave() && !HasErrors;
        }

        protected override void Save()
        {
            var udpPort = TimingDevice.Port as UdpClientPort;
            if (udpPort != null)
            {
                udpPort.LocalPort = LocalPort;
                udpPort.RemoteAddress = TimyIpAddress;
            }

            base.Save();
        }

        private void SetErrors(List<string> propertyErrors, [CallerMemberName] string propertyName = "")
        {
            // Removing before adding replaces an existing entry, since Add alone throws on a
            // duplicate key.
            _errors.Remove(propertyName);
            _errors.Add(propertyName, propertyErrors);
            ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
        }

        private void ClearErrors([CallerMemberName] string propertyName = "")
        {
            _errors.Remove(propertyName);
            ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
        }
    }
}
