using System;
using System.IO.Ports;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using FenraTor.Port.Abstract;
using FenraTor.Port.Concrete.IO.EventArgs;
using FenraTor.Port.Concrete.IO.Exceptions;
using IOPortException = FenraTor.Port.Concrete.IO.Exceptions.IOPortException;
using IOTimeoutException = FenraTor.Port.Concrete.IO.Exceptions.IOTimeoutException;

namespace FenraTor.Port.Concrete.IO;

/// <summary>
/// Line-oriented serial port. Each DataReceived carries one line read up to NewLine, and both write
/// methods append NewLine.
/// </summary>
public sealed class SerialPort : BasePort
{
    private readonly System.IO.Ports.SerialPort _serial;
    
    public SerialPort(ILoggerFactory loggerFactory, Encoding? encoding = null) : base(loggerFactory.CreateLogger<SerialPort>(), encoding)
    {
        _serial = new System.IO.Ports.SerialPort();
        // Copied once here, so a later change to Encoder does not reach this port.
        _serial.Encoding = Encoder;
        // Reads and writes give up after 1000 ms.
        _serial.ReadTimeout = 1000;
        _serial.WriteTimeout = 1000;
    }
    
    public SerialPort(ILoggerFactory loggerFactory, string portName, int baudRate, Encoding? encoding = null) : this(loggerFactory, encoding)
    {
        // Goes through the properties so the unchanged-value check applies. The port cannot be
        // open yet, so both values take effect.
        BaudRate = baudRate;
        PortName = portName;
    }
    
    public override bool IsOpen => _serial.IsOpen;
    
    public string PortName
    {
        get => _serial.PortName;
        set
        {
            if (IsOpen || value == _serial.PortName)    // Cannot change PortName after port is opened or has the same value 
                return;
            
            _serial.PortName = value;
            OnPropertyChanged();
        }
    }
    
    public int BaudRate
    {
        get => _serial.BaudRate;
        set
        {
            if (IsOpen || value == _serial.BaudRate)    // Cannot change BaudRate after port is opened or has the same value 
                return;
            
            _serial.BaudRate = value;
            OnPropertyChanged();
        }
    }
    
    public Handshake Handshake
    {
        get => _serial.Handshake;
        set
        {
            if (IsOpen || value == _serial.Handshake)    // Cannot change Handshake after port is opened or has the same value 
                return;
            
            _serial.Handshake = value;
            OnPropertyChanged();
        }
    }

    public string NewLine
    {
        get => _serial.NewLine;
        set
        {
            // ReadLine and both write methods use this terminator, so it may only change while the
            // port is closed.
            if (IsOpen || value == _serial.NewLine)    // Cannot change NewLine after port is opened or has the same value 
                return;
            
            _serial.NewLine = value;
            OnPropertyChanged();
        }
    }

    public override bool Initialize()
    {
        Logger.LogInformation($"{this}: Initializing");
        
        // Unhooks first so repeated Initialize calls do not raise each line twice.
        _serial.DataReceived -= SerialOnDataReceived;
        _serial.DataReceived += SerialOnDataReceived;

        return true;
    }

    public override void Open()
    {
        if (!_serial.IsOpen)   // If port is closed (or not opened), open it
        {
            try
            {
                _serial.Open();
                OnPropertyChanged(nameof(IsOpen));    // Invoke PropertyChanged event for IsOpen
                Logger.LogInformation($"Open port: {this}");
            }
            catch (global::System.IO.IOException exception)
            {
                throw new IOPortException(exception.Message, exception);
            }
        }
        else
        {
            Logger.LogWarning($"{this} already open!");
        }
    }

    public override void Close()
    {
        if (_serial.IsOpen)    // If port is open, close it
        {
            try
            {
                _serial.Close();
                OnPropertyChanged(nameof(IsOpen));    // Invoke PropertyChanged event for IsOpen
                Logger.LogInformation($"Close port: {this}");
            }
            catch (global::System.IO.IOException exception)
            {
                throw new IOPortException(exception.Message, exception);
            }
        }
        else
        {
            Logger.LogWarning($"{this} already closed!");
        }
    }

    public override string ReadLine()
    {
        try
        {
            // Waits up to the 1000 ms read timeout for NewLine to arrive.
            return IsOpen ? _serial.ReadLine() : null; // Return null if port is closed
        }
        catch (TimeoutException exception)
        {
            Logger.LogInformation($"{this}: Received timeout while reading");
            throw new IOTimeoutException("Timeout while reading", exception);  // Rethrow the exception as our own IOException
        }
    }

    public override void WriteLine(string data)
    {
        try
        {
            // On a closed port the data is dropped without an error.
            if (IsOpen)    // Write data to port, if it is open
                _serial.WriteLine(data);
        }
        catch (TimeoutException exception)
        {
            Logger.LogInformation($"{this}: Received timeout while writing");
            throw new IOTimeoutException("Timeout while writing", exception);  // Rethrow the exception as our own IOException
        }
    }

    public override async Task WriteLineAsync(string data)
    {
        try
        {
            if (!IsOpen)
                return;
            
            // Appends NewLine and encodes with the port's encoding, matching WriteLine, but writes
            // through BaseStream so the write is truly asynchronous. For example, "GO" with "\n"
            // in ASCII sends 3 bytes.
            var buffer = _serial.Encoding.GetBytes(data + _serial.NewLine);
            await _serial.BaseStream.WriteAsync(buffer, 0, buffer.Length);
            await _serial.BaseStream.FlushAsync();
        }
        catch (ObjectDisposedException objectDisposed)
        {
            Logger.LogInformation($"{this}: Object disposed, could not write");
            throw new IOPortException("Could not write to port", objectDisposed);
        }
        catch (InvalidOperationException invalidOperation)
        {
            Logger.LogInformation($"{this}: Invalid Operation Exception, could not write");
            throw new IOPortException("Could not write to port", invalidOperation);
        }
    }

    public override event EventHandler<IODataReceivedEventArgs>? DataReceived;
    
    public override JObject Serialize()
    {
        return new JObject {
            new JProperty("PortType", GetType().FullName),
            new JProperty("PortName", PortName), 
            new JProperty("BaudRate", BaudRate)
        };
    }

    public override string ToString()
    {
        return $"SerialPort({PortName}, {BaudRate})";
    }

    public override void Dispose()
    {
        Logger.LogInformation($"{this}: Disposing");
        // Closes first, then unhooks the handler, so no read runs against a disposed port.
        Close();
        _serial.DataReceived -= SerialOnDataReceived;
        _serial.Dispose();
    }
    
    private void SerialOnDataReceived(object sender, SerialDataReceivedEventArgs serialDataReceivedEventArgs)
    {
        try
        {
            // Runs on the serial port's event thread and raises every line received so far;
            // ReadLine waits for the rest of an unfinished one.
            while (IsOpen && _serial.BytesToRead > 0)
            {
                var data = ReadLine();
                DataReceived?.Invoke(this, new IODataReceivedEventArgs(data));   // Invoke the event
            }
        }
        catch (IOTimeoutException)
        {
            // ReadLine has already logged the timeout; the partial line stays buffered for a later notification.
        }
        catch (TimeoutException)
        {
            Logger.LogInformation($"{this}: Received timeout while reading");
        }
    }
}
