// Stand-in for the ALGE Timy USB driver's TimyUsb class and its event args, as TimyUsbPort calls
// them. With no driver no device is ever found: nothing connects, no line arrives, Send goes nowhere.
namespace Alge
{
    public sealed class TimyUsb : IDisposable
    {
        public event EventHandler<DeviceChangedEventArgs> DeviceConnected;
        public event EventHandler<DeviceChangedEventArgs> DeviceDisconnected;
        public event EventHandler PnPDeviceAttached;
        public event EventHandler PnPDeviceDetached;
        public event EventHandler<DataReceivedEventArgs> LineReceived;

        public int ConnectedDevicesCount => 0;

        public IEnumerable<TimyUsbDevice> GetConnectedDevices() => [];

        public void Start()
        {
        }

        public void Stop()
        {
        }

        public void Send(string data)
        {
        }

        public void Dispose()
        {
        }
    }

    public sealed class TimyUsbDevice
    {
        public int Id { get; init; }
    }

    public sealed class DeviceChangedEventArgs(TimyUsbDevice device) : EventArgs
    {
        public TimyUsbDevice Device { get; } = device;
    }

    public sealed class DataReceivedEventArgs(string data) : EventArgs
    {
        public string Data { get; } = data;
    }
}
