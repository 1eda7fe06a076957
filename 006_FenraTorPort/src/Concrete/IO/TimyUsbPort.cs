/*
 * Adapts a TimyUsb device handler to the BasePort interface: the constructor creates and starts
 * the handler and subscribes to its events, each received line is forwarded unchanged as
 * DataReceived, and writes go straight to the handler's Send. Open and Close only raise
 * PropertyChanged for IsOpen, which is computed from the handler's connected device count, so the
 * port's state follows the devices rather than these calls. Dispose stops the handler, removes
 * every subscription made in the constructor and disposes it.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Alge;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using FenraTor.Port.Concrete.IO.EventArgs;

namespace FenraTor.Port.Concrete.IO
{
    /// <summary>
    /// SkatingPort for communicating with an ALGE TIMY USB device
    /// </summary>
    public sealed class TimyUsbPort : BasePort
    {
        #region SkatingPort port section

        private readonly TimyUsb _timyUsb;

        public TimyUsbPort(ILoggerFactory loggerFactory) : base(loggerFactory.CreateLogger<TimyUsbPort>(), null)
        {
	        // Initialize device data handler
	        _timyUsb = new TimyUsb();
	        _timyUsb.Start();
	        _timyUsb.DeviceConnected += TimyUsbOnDeviceConnected;
	        _timyUsb.DeviceDisconnected += TimyUsbOnDeviceDisconnected;
	        _timyUsb.PnPDeviceAttached += TimyUsbOnPnPDeviceAttached;
	        _timyUsb.PnPDeviceDetached += TimyUsbOnPnPDeviceDetached;
	        _timyUsb.LineReceived += TimyUsbOnLineReceived;
		}

		/// <summary>
		/// True as soon as at least one device is connected, even if Open was never called.
		/// </summary>
		public override bool IsOpen => _timyUsb.ConnectedDevicesCount > 0;

		#endregion

		#region Handlers

        private void TimyUsbOnLineReceived(object sender, DataReceivedEventArgs e)
        {
	        var data = e.Data;
	        
			// The line text is passed on as it is, with no terminator handling, one event per
			// line.
			DataReceived?.Invoke(this, new IODataReceivedEventArgs(data));
		}

        private void TimyUsbOnPnPDeviceDetached(object sender, System.EventArgs eventArgs)
        {
	        Logger.LogInformation("TimyUSB: Device detached");
		}

        private void TimyUsbOnPnPDeviceAttached(object sender, System.EventArgs e)
        {
	        Logger.LogInformation("TimyUSB: Device attached");
        }

        private void TimyUsbOnDeviceDisconnected(object sender, DeviceChangedEventArgs e)
        {
	        Logger.LogInformation($"TimyUSB {e.Device.Id}: Device Disconnected!");
        }

        private void TimyUsbOnDeviceConnected(object sender, DeviceChangedEventArgs e)
        {
	        Logger.LogInformation($"TimyUSB {e.Device.Id}: Device Connected!");
		}

		#endregion

		#region SkatingPort
		public override bool Initialize()
        {
	        Logger.LogInformation($"{this}: Initializing");
			return true;
        }

        public override void Open()
        {
	        // Nothing is connected here; bindings are only told to read IsOpen again.
	        OnPropertyChanged(nameof(IsOpen));
        }

        public override void Close()
        {
	        OnPropertyChanged(nameof(IsOpen));
        }

        public override string ReadLine()
        {
            // Returns null rather than an empty string; incoming data is available only through
            // DataReceived.
            return null;
        }

        public override void WriteLine(string data)
        {
	        _timyUsb.Send(data);
        }

        public override async Task WriteLineAsync(string data)
        {
			// Task.Run moves the synchronous Send call off the caller's thread.
			await Task.Run(() => { _timyUsb.Send(data); });
		}

        public string GetDeviceId()
        {
	        // With no connected device this gives null, so ToString then returns "TimyUSB " with
	        // nothing after it.
	        return _timyUsb.GetConnectedDevices().Select(device => device.Id.ToString()).FirstOrDefault();
        }

        public override JObject Serialize()
        {
            // Only the type name is stored, because the port has no settings of its own.
            return new JObject
            {
	            // For unserialization
	            new JProperty(nameof(PortType), GetType().FullName)
            };
        }

        public override void Dispose()
        {
	        Logger.LogInformation($"TimyUSB {this}: Disposing");
            _timyUsb.Stop();
            _timyUsb.DeviceConnected -= TimyUsbOnDeviceConnected;
            _timyUsb.DeviceDisconnected -= TimyUsbOnDeviceDisconnected;
            _timyUsb.PnPDeviceAttached -= TimyUsbOnPnPDeviceAttached;
            _timyUsb.PnPDeviceDetached -= TimyUsbOnPnPDeviceDetached;
            _timyUsb.LineReceived -= TimyUsbOnLineReceived;
            _timyUsb.Dispose();
        }

        public override string ToString()
        {
	        return "TimyUSB " + GetDeviceId();
        }

        public override event EventHandler<IODataReceivedEventArgs> DataReceived;

        #endregion
    }
}
