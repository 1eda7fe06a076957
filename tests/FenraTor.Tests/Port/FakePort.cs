/*
 * Holds no connection. Open, Close and Dispose only flip IsOpen and ReadLine always returns null,
 * so data reaches a device only through Receive.
 */
using System.ComponentModel;
using System.Text;
using FenraTor.Port.Abstract;
using FenraTor.Port.Concrete.IO.EventArgs;
using Newtonsoft.Json.Linq;

namespace FenraTor.Tests.Port;

/// <summary>
/// In-test port: Receive hands a line to the device as its transport would; writes are kept.
/// </summary>
internal sealed class FakePort : IPort
{
    public Encoding Encoder { get; set; } = Encoding.ASCII;
    public bool IsOpen { get; private set; }
    public string PortType => GetType().FullName;
    public List<string> Written { get; } = new();
    public event EventHandler<IODataReceivedEventArgs> DataReceived;
    public event PropertyChangedEventHandler PropertyChanged;

    public bool Initialize() => true;
    public void Open() => IsOpen = true;
    public void Close() => IsOpen = false;
    public string ReadLine() => null;
    /// <summary>
    /// Both write methods add to Written in call order, so tests can compare the exact sequence.
    /// </summary>
    public void WriteLine(string data) => Written.Add(data);
    public Task WriteLineAsync(string data)
    {
        Written.Add(data);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Serializes only the port type, which is the full name of this class.
    /// </summary>
    public JObject Serialize() => new(new JProperty("PortType", PortType));
    public void Dispose() => IsOpen = false;
    /// <summary>
    /// Raises DataReceived synchronously on the caller's thread; data sent before a device
    /// subscribes is dropped.
    /// </summary>
    public void Receive(string data) => DataReceived?.Invoke(this, new IODataReceivedEventArgs(data));
    public void Receive(byte[] data) => DataReceived?.Invoke(this, new IODataReceivedEventArgs(data));
}
