/*
 * Presents clock, API and version state from the shared application context as bindable strings
 * and flags for the status bar. Every property reads the context live rather than caching, so the
 * class only has to announce changes. The constructor subscribes to the context and to whichever
 * timing device and application clock exist, and the handlers raise PropertyChanged for each
 * property derived from the changed source. When the context swaps in a new device or clock, the
 * handler attaches to it before refreshing.
 */
namespace FenraTor.Statusbar.ViewModels
{
    using System;
    using System.ComponentModel;
    using Infrastructure;
    using Infrastructure.Interfaces;
    using Port.Abstract;
    using JetBrains.Annotations;
    using Port.Concrete.IO;

    public class StatusbarViewModel : ViewModel
    {
        private readonly IFenraTorContext _appContext;

        public StatusbarViewModel([NotNull] IFenraTorContext appContext)
        {
            _appContext = appContext ?? throw new ArgumentNullException(nameof(appContext));
            _appContext.PropertyChanged += AppContextOnPropertyChanged;

            // Either clock may be absent at startup; it is hooked later when the context announces
            // it.
            if (_appContext.TimingDevice != null)
            {
                _appContext.TimingDevice.PropertyChanged += TimingDeviceOnPropertyChanged;
            }

            if (_appContext.ApplicationClock != null)
            {
                _appContext.ApplicationClock.PropertyChanged += ApplicationClockOnPropertyChanged;
            }
        }

        public string ClockName =>
            HasClock ? _appContext.TimingDevice.ToString() : "";

        public string ClockId =>
            HasClock ? $"Clock ID: {_appContext.TimingDevice.ClockId}" : "";

        public bool HasClock => _appContext.TimingDevice != null;

        public bool ClockIsConnected => 
            HasClock && _appContext.TimingDevice.Status == ClockStatus.Running;

        public bool HasApplicationClock => _appContext.ApplicationClock != null;

        public bool HasApiLicense => _appContext.HasApiLicense;
        public bool IsMasterClock => _appContext.IsMasterClock;

        public string MasterClockStatus => IsMasterClock ? "Enabled" : "Disabled";

        /// <summary>
        /// All three must hold: with a license and key "abc" but a host of only spaces, this is
        /// false.
        /// </summary>
        public bool IsApiEnabled => HasApiLicense
                                    && !string.IsNullOrWhiteSpace(_appContext.ApiKey) 
                                    && !string.IsNullOrWhiteSpace(_appContext.ApiServerHost); 

        /// <summary>
        /// Two lines: the status word, then the host as stored, which may be empty or null.
        /// </summary>
        public string ApiStatus => $"{(IsApiEnabled ? "Enabled" : "Disabled")}{Environment.NewLine}{_appContext.ApiServerHost}";

        public bool ApplicationClockIsConnected => 
            HasApplicationClock &&
            _appContext.ApplicationClock.Status == ClockStatus.Running;

        public string ApplicationClockTitle
        {
            get
            {
                if(HasApplicationClock == false)
                {
                    return "App Interface:";
                }

                // Assumes the application clock's port is a UdpClientPort; any other port type
                // makes this cast throw InvalidCastException.
                var port = (UdpClientPort) _appContext.ApplicationClock.Port;
                return $"App Interface: {port.RemotePort}";
            }
        }

        public string ApplicationVersion => $"Version: {_appContext.AppVersion}";

        private void AppContextOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(_appContext.TimingDevice):
                    if (_appContext.TimingDevice != null)
                    {
                        // Removing first keeps a single subscription even if this device was
                        // already hooked, so each device change raises one refresh, not two.
                        _appContext.TimingDevice.PropertyChanged -= TimingDeviceOnPropertyChanged;
                        _appContext.TimingDevice.PropertyChanged += TimingDeviceOnPropertyChanged;
                    }
                    // Called directly so all clock properties refresh, including when the device
                    // was set to null.
                    TimingDeviceOnPropertyChanged(this, e);
                    break;
                
                case nameof(_appContext.ApplicationClock):
                    if (_appContext.ApplicationClock != null)
                    {
                        _appContext.ApplicationClock.PropertyChanged -= ApplicationClockOnPropertyChanged;
                        _appContext.ApplicationClock.PropertyChanged += ApplicationClockOnPropertyChanged;
                    }
                    // Same refresh for the application clock, covering the null case too.
                    ApplicationClockOnPropertyChanged(this, e);
                    break;

                case nameof(_appContext.IsMasterClock):
                    RaisePropertyChanged(nameof(IsMasterClock));
                    RaisePropertyChanged(nameof(MasterClockStatus));
                    break;

                case nameof(_appContext.HasApiLicense):
                    RaisePropertyChanged(nameof(HasApiLicense));
                    // A license change also alters IsApiEnabled and ApiStatus, so it continues
                    // into the key and host case.
                    goto case nameof(_appContext.ApiKey);

                case nameof(_appContext.ApiKey):
                case nameof(_appContext.ApiServerHost):
                    RaisePropertyChanged(nameof(IsApiEnabled));
                    RaisePropertyChanged(nameof(ApiStatus));
                    break;
            }
        }

        /// <summary>
        /// Ignores sender and arguments: any change on the clock, or a swap of the clock itself,
        /// re-raises all three dependent properties.
        /// </summary>
        private void ApplicationClockOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            RaisePropertyChanged(nameof(HasApplicationClock));
            RaisePropertyChanged(nameof(ApplicationClockIsConnected));
            RaisePropertyChanged(nameof(ApplicationClockTitle));
        }
        private void TimingDeviceOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            RaisePropertyChanged(nameof(HasClock));
            RaisePropertyChanged(nameof(ClockName));
            RaisePropertyChanged(nameof(ClockId));
            RaisePropertyChanged(nameof(ClockIsConnected));
        }
    }

}
