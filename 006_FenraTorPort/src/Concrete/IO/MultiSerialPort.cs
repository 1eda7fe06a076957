/*
 * Combines two SerialPort instances behind one port. Open, Close, WriteLine, WriteLineAsync and
 * Dispose apply to each inner port in list order. DataReceived from either port is re-raised with
 * this object as sender, so subscribers cannot tell which port the data came from. Initialize must
 * run first to hook the inner ports. PortName1/BaudRate1 and PortName2/BaudRate2 configure the
 * first and second port directly.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using FenraTor.Port.Abstract;
using FenraTor.Port.Concrete.IO.EventArgs;

namespace FenraTor.Port.Concrete.IO;

public class MultiSerialPort : BasePort
{
    /// <summary>
    /// The constructor fills this list with exactly two ports, and Dispose empties it.
    /// </summary>
    private readonly List<SerialPort> _ports = [];
    
    private SerialPort Serial1
    {
        get
        {
            try
            {
                // Returns null instead of throwing when the list is shorter, for example after
                // Dispose has cleared it.
                return _ports[0];
            }
            catch (ArgumentOutOfRangeException)
            {
                return null;
            }
        }
    }
    
    private SerialPort Serial2
    {
        get
        {
            try
            {
                return _ports[1];
            }
            catch (ArgumentOutOfRangeException)
            {
                return null;
            }
        }
    }
    
    internal List<SerialPort> Ports => _ports;

    #region First Port
    public string PortName1
    {
        get => Serial1.PortName;
        set
        {
            // Changes are ignored while the first port is open or when the value is unchanged. The
            // inner SerialPort raises its own PortName notification; this one raises PortName1 on
            // the combined port.
            if (Serial1.IsOpen || value == Serial1.PortName)
                return;
            
            Serial1.PortName = value;
            OnPropertyChanged();
        }
    }

    public int BaudRate1
    {
        get => Serial1.BaudRate;
        set
        {
            if (Serial1.IsOpen || value == Serial1.BaudRate)
                return;
            
            Serial1.BaudRate = value;
            OnPropertyChanged();
        }
    }
    #endregion
    
    #region Second Port
    public string PortName2
    {
        get => Serial2.PortName;
        set
        {
            if (Serial2.IsOpen || value == Serial2.PortName)
                return;
            
            Serial2.PortName = value;
            OnPropertyChanged();
        }
    }

    public int BaudRate2
    {
        get => Serial2.BaudRate;
        set
        {
            if (Serial2.IsOpen || value == Serial2.BaudRate)
                return;

            Serial2.BaudRate = value;
            OnPropertyChanged();
        }
    }
    #endregion
    
    public MultiSerialPort(ILoggerFactory loggerFactory, Encoding? encoding = null) : base(
        loggerFactory.CreateLogger<MultiSerialPort>(), encoding)
    {
        // Both inner ports share the given encoding and each gets its own logger from the factory.
        _ports.Add(new SerialPort(loggerFactory, encoding));
        _ports.Add(new SerialPort(loggerFactory, encoding));
    }

    /// <summary>
    /// Each token needs "PortName" and "BaudRate", and token i configures port i. More than two
    /// tokens fail with ArgumentOutOfRangeException, while fewer leave the remaining ports at their
    /// defaults.
    /// </summary>
    public MultiSerialPort(ILoggerFactory loggerFactory, List<JToken> ports, Encoding encoding) : this(loggerFactory, encoding)
    {
        // Load the JSON data
        for (var index = 0; index < ports.Count; index++)
        {
            var port = ports[index];
            _ports[index].PortName = (string)port["PortName"];
            _ports[index].BaudRate = (int)port["BaudRate"];
        }
    }
    
    public override void Dispose()
    {
        _ports.ForEach(x =>
        {
            x.Dispose();
        });
        _ports.Clear();
    }

    /// <summary>
    /// All over an empty list is true, so after Dispose clears the ports this reports open.
    /// </summary>
    public override bool IsOpen => _ports.All(x => x.IsOpen);
    
    public override bool Initialize()
    {
        _ports.ForEach(serialPort =>
        {
            serialPort.Initialize();
            // Removing before adding keeps repeated Initialize calls from forwarding each line
            // twice.
            serialPort.DataReceived -= SerialPortOnDataReceived;
            serialPort.DataReceived += SerialPortOnDataReceived;
        });
        
        return true;
    }

    private void SerialPortOnDataReceived(object sender, IODataReceivedEventArgs e)
    {
        // The inner event args are passed on unchanged; only the sender becomes this object.
        DataReceived?.Invoke(this, e);
    }

    public override void Open()
    {
        _ports.ForEach(x =>
        {
            // If opening the first port throws, the second is not attempted.
            x.Open();
        });
    }

    public override void Close()
    {
        _ports.ForEach(x =>
        {
            x.Close();
        });
    }

    public override string ReadLine()
    {
        throw new NotSupportedException("Reading from multiple comports is not supported, what port should it listen too?");
    }

    public override void WriteLine(string data)
    {
        // The data goes to each port in turn. SerialPort.WriteLine skips a closed port without
        // error.
        _ports.ForEach(serial =>
        {
            serial.WriteLine(data);
        });
    }

    public override async Task WriteLineAsync(string data)
    {
        foreach (var serial in _ports)
        {
            // Writes run one after another, so the second port starts only after the first has
            // flushed.
            await serial.WriteLineAsync(data);
        }
    }

    public override event EventHandler<IODataReceivedEventArgs>? DataReceived;

    public override JObject Serialize()
    {
        return new JObject {
            new JProperty("PortType", GetType().FullName),
            new JProperty("Ports", _ports.Select(x => x.Serialize())) 
        };
    }

    public override string ToString()
    {
        return $"SerialPorts({string.Join("|", _ports.Select(x => x.PortName))})";
    }
}
