/*
 * Abstract base for the port types: it holds a logger and a text encoding for subclasses and
 * raises property-change notifications. Every I/O operation, the open state and the DataReceived
 * event are left for subclasses to implement.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using FenraTor.Port.Abstract;
using FenraTor.Port.Annotations;
using FenraTor.Port.Concrete.IO.EventArgs;
using EventArgs = System.EventArgs;

namespace FenraTor.Port.Concrete.IO;

public abstract class BasePort(ILogger logger, Encoding? encoding = null) : IPort, INotifyPropertyChanged
{
    internal readonly ILogger Logger = logger;
    /// <summary>
    /// Defaults to ASCII when no encoding is passed. FileReader reads this value on every file
    /// read. RawSerialPort copies it into its serial port only in its constructor, so changing it
    /// later does not affect that port.
    /// </summary>
    public Encoding Encoder { get; set; } = encoding ?? Encoding.ASCII;
    
    #region PropertyChanged
    public event PropertyChangedEventHandler? PropertyChanged;

    [NotifyPropertyChangedInvocator]
    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
    #endregion
    
    public abstract void Dispose();
    public abstract bool IsOpen { get; }
    /// <summary>
    /// This is the runtime type name of the concrete subclass. The Serialize overrides write the
    /// same value under "PortType".
    /// </summary>
    public string PortType => GetType().FullName;
    public abstract bool Initialize();
    public abstract void Open();
    public abstract void Close();
    public abstract string ReadLine();
    public abstract void WriteLine(string data);
    public abstract Task WriteLineAsync(string data);
    public abstract event EventHandler<IODataReceivedEventArgs> DataReceived;
    public abstract JObject Serialize();
}
