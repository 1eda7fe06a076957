/*
 * Wraps one serial port for byte-level traffic. Each notification from the port reads the bytes
 * currently buffered and raises them as one DataReceived event. WriteRawLineAsync writes a byte
 * array straight to the port's stream. Settings change only while closed, and Initialize must
 * attach the handler before data flows. Open and Close rethrow IOExceptions as IOPortException.
 * The text methods ReadLine, WriteLine and WriteLineAsync are not supported.
 */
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

public class RawSerialPort : BasePort
{
    /// <summary>
    /// The type name is fully qualified because SerialPort in this namespace is the wrapper class.
    /// </summary>
    private readonly System.IO.Ports.SerialPort _serial;
    
    public RawSerialPort(ILoggerFactory loggerFactory, Encoding? encoding = null) : base(loggerFactory.CreateLogger<RawSerialPort>(), encoding)
    {
        _serial = new System.IO.Ports.SerialPort();
        _serial.Encoding = Encoder;
        // One-second timeouts make a stalled read or write throw TimeoutException instead of
        // blocking indefinitely.
        _serial.ReadTimeout = 1000;
        _serial.WriteTimeout = 1000;
    }
    
    public RawSerialPort(ILoggerFactory loggerFactory, string portName, int baudRate, Encoding? encoding = null) : this(loggerFactory, encoding)
    {
        // The port cannot be open yet, so both setters apply unless the value already equals the
        // current one.
        BaudRate = baudRate;
        PortName = portName;
    }

    public override void Dispose()
    {
        Logger.LogInformation($"{this}: Disposing");
        // If Close throws IOPortException here, the unsubscribe and the disposal below do not run.
        Close();
        _serial.DataReceived -= SerialOnDataReceived;
        _serial.Dispose();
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
    
    public override bool Initialize()
    {
        Logger.LogInformation($"{this}: Initializing");
        
        // Removing before adding keeps repeated Initialize calls from raising each chunk twice.
        _serial.DataReceived -= SerialOnDataReceived;
        _serial.DataReceived += SerialOnDataReceived;

        return true;
    }
    
    /// <summary>
    /// This runs on the serial port's event thread. Chunk boundaries follow arrival timing, so one
    /// message may span several events and several messages may arrive in one.
    /// </summary>
    private void SerialOnDataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        try
        {
            var data = ReadRaw();
            
            // While closed, ReadRaw returns an empty array and that empty payload is still raised.
            DataReceived?.Invoke(this, new IODataReceivedEventArgs(data));   // Invoke the event
        }
        catch (IOTimeoutException exception)
        {
            // ReadRaw has already logged this timeout once, so it is logged a second time here.
            // Exceptions other than timeouts propagate out of the handler.
            Logger.LogInformation(exception, $"{this}: Received timeout while reading");
        }
        catch (TimeoutException exception)
        {
            Logger.LogInformation(exception, $"{this}: Received timeout while reading");
        }
    }

    private byte[] ReadRaw()
    {
        try
        {
            if (IsOpen)
            {
                // This takes a snapshot of the buffered count. For example, with 12 bytes waiting,
                // a 12-byte array is read, and bytes arriving afterwards wait for a later
                // notification.
                var size = _serial.BytesToRead;
                var buffer = new byte[size];
                _serial.Read(buffer, 0, size);
                return buffer;
            }
            
            return Array.Empty<byte>();
        }
        catch (TimeoutException exception)
        {
            Logger.LogInformation($"{this}: Received timeout while reading");
            throw new IOTimeoutException("Timeout while reading", exception);  // Rethrow the exception as our own IOException
        }
    }

    public override void Open()
    {
        if (!_serial.IsOpen)   // If port is closed (or not opened), open it
        {
            try
            {
                _serial.Open();
                // IsOpen has no setter, so its change is announced explicitly after the port
                // actually opens.
                OnPropertyChanged(nameof(IsOpen));    // Invoke PropertyChanged event for IsOpen
                Logger.LogInformation($"Open port: {this}");
            }
            catch (global::System.IO.IOException exception)
            {
                // Only IOException is wrapped. Other failures from Open, such as
                // UnauthorizedAccessException for a port in use, reach the caller unchanged.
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
        throw new NotSupportedException();
    }

    public override void WriteLine(string data)
    {
        throw new NotSupportedException();
    }

    public override Task WriteLineAsync(string data)
    {
        throw new NotSupportedException();
    }

    public async Task WriteRawLineAsync(byte[] data)
    {
        // A closed port drops the data with a warning and no exception. The bytes are written as
        // given, with no line ending appended.
        if (IsOpen)
        {
            await _serial.BaseStream.WriteAsync(data, 0, data.Length);
            await _serial.BaseStream.FlushAsync();
        }
        else
        {
            Logger.LogWarning($"{this} is not open!");
        }
    }

    public override event EventHandler<IODataReceivedEventArgs>? DataReceived;
    
    public override JObject Serialize()
    {
        // Handshake is not saved, so a port rebuilt from this JSON uses the default handshake.
        return new JObject {
            new JProperty("PortType", GetType().FullName),
            new JProperty("PortName", PortName), 
            new JProperty("BaudRate", BaudRate)
        };
    }

    public override string ToString()
    {
        return $"RawSerialPort({PortName}, {BaudRate})";
    }
}
