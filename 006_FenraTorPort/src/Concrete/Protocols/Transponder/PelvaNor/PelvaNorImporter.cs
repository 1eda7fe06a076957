/*
 * Reads a transponder decoder's text stream from a serial port or a TCP server port, splits it
 * into CRLF-terminated messages, decodes each semicolon-separated message and raises passing or
 * start-pulse events on the WPF dispatcher. Only messages whose loop number matches a configured
 * loop are forwarded. Start pulses also resynchronise a stopwatch-mode running clock, whose ticks
 * are re-raised as running-time updates while the status is Running. Initialize must run after
 * construction, because it opens the port and subscribes to its data. Serialize and Deserialize
 * round-trip the port settings and loops, and DeepCopy gives a copy with its own loop list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using FenraTor.Port.Abstract;
using FenraTor.Port.Concrete.IO;
using FenraTor.Port.Concrete.IO.EventArgs;
using FenraTor.Port.Concrete.IO.Exceptions;
using FenraTor.Port.Support;

namespace FenraTor.Port.Concrete.Protocols.Transponder.PelvaNor;

public class PelvaNorImporter : TransponderBase, IRunningTimeTimingDevice
{
    private readonly SystemTimeRunningClock _runningClock;
    /// <summary>
    /// Holds the text after the last CRLF of earlier reads, which is an unfinished message;
    /// Initialize clears it.
    /// </summary>
    private string _buffer = "";
    /// <summary>
    /// A public field so DeepCopy can swap in a new list; its entries filter which loops produce
    /// events.
    /// </summary>
    public List<TransponderLoop> Loops = [];

    public PelvaNorImporter(ILoggerFactory loggerFactory, IPort port) 
        : base(loggerFactory.CreateLogger<PelvaNorImporter>(), port)
    {
        _runningClock = new SystemTimeRunningClock(100, ClockMode.StopWatch);
        _runningClock.RunningTimeUpdate += RunningClockOnRunningTimeUpdate;
    // Serial data is read as UTF-8 with CRLF as the line ending.
    if (port is Concrete.IO.SerialPort serialPort)
        {
            port.Encoder = Encoding.UTF8;
            serialPort.NewLine = "\r\n";
    }
    if (port is Concrete.IO.TcpServerPort tcpServerPort)
    {
        // Name is built from the port's text, so a change in the TCP client count is reported as a
        // change of Name.
        tcpServerPort.PropertyChanged += (sender, args) =>
        {
            if (args.PropertyName == nameof(TcpServerPort.ClientCount))
                RaisePropertyChanged("Name");
            };
        }
        Status = ClockStatus.Created;
    }

    private void RunningClockOnRunningTimeUpdate(object? sender, RunningClockUpdateEventArgs e)
    {
        // Clock ticks are dropped unless the status is Running.
        if (Status != ClockStatus.Running) return;
        
        // Posts asynchronously to the UI thread, and does nothing when there is no current
        // Application or dispatcher.
        Application.Current?.Dispatcher?.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
        {
            RunningTimeUpdate?.Invoke(this, new RunningTimeUpdateEventArgs(Convert.ToDecimal(e.RawTime)));
        }));
    }

    public override void Dispose()
    {
        // The status is set first so that data arriving during teardown is ignored by
        // PortOnDataReceived.
        Status = ClockStatus.Disposing;
        _runningClock.RunningTimeUpdate -= RunningClockOnRunningTimeUpdate;
        Port.Dispose();
    }

    public override string Name => ToString();

    public override string ToString()
    {
        return $"race|result<{Port}>";
    }

    public override bool Initialize()
    {
        // A second call while Running returns true without reopening the port.
        if (Status == ClockStatus.Running) return true;
        
        Status = ClockStatus.Initializing;
        _buffer = "";
        // Unsubscribing before subscribing again keeps a retry after an Error from attaching the
        // handler twice.
        Port.DataReceived -= PortOnDataReceived;
        Port.Open();
        
        try
        {
            Port.Initialize();
            // The handler is attached only after Port.Initialize succeeds, so no data is handled
            // from a port that failed to initialise.
            Port.DataReceived += PortOnDataReceived;
            Status = ClockStatus.Running;
            return true;
        }
        catch (IOTimeoutException)
        {
            Logger.LogWarning($"{this}: Timeout while initializing clock");
        }
        catch (IOPortException e)
        {
            Logger.LogError(e, $"{this}: Error initializing port: {e.Message}");
        }

        // Only the two caught exception types end in Error; any other exception propagates to the
        // caller.
        Status = ClockStatus.Error;
        return false;
    }

    private void PortOnDataReceived(object? sender, IODataReceivedEventArgs e)
    {
    // The Error status is still accepted, so a later valid message can return the device to
    // Running.
    if ((Status != ClockStatus.Running && Status != ClockStatus.Error) || !Port.IsOpen) return;

    // A TCP read may hold several messages, each ending in CRLF, and may end inside one, which is
    // kept and joined to the next read; a serial port raises each message whole, without its CRLF.
    var messages = (_buffer + e.Data + (Port is Concrete.IO.SerialPort ? "\r\n" : "")).Split("\r\n");
    // For example, with an empty buffer and the data "A\r\nB\r\nC", the split gives A, B and C; A
    // and B are processed and C is kept. For serial data "A", the appended CRLF gives A and an
    // empty string, so the buffer ends up empty.
    _buffer = messages[^1];
    foreach (var message in messages[..^1])
    {
        ProcessMessage(message);
    }
    }

    private void ProcessMessage(string data)
    {
    try
    {
        // Every message that reaches this point, including one that is rejected below, sets the
        // status back to Running.
        Status = ClockStatus.Running;
        string[] fields = data.Split(';');
        // Decoding reads fields up to index 14, and fewer than 16 fields are rejected outright.
        if (fields.Length < 16)
        {
            Logger.LogWarning($"{this}: Invalid data. Not enough fields");
            return;
        }
        var message = new PelvaNorMessage(fields);

        // A decode error is only logged: the message is still dispatched, with any field that was
        // not decoded left at zero.
        if (message.HasError)
        {
            Logger.LogWarning($"{this}: Error decoding message: <{message.Error}>.\nThe message was: {data}");
        }

        if (message.IsAuxMessage)
        {
            ProcessStartPulse(message);
        }
        else
        {
            ProcessPassing(message);
        }
    }
    catch (TimeoutException)
    {
        // The warning is logged only on the move from Running, so repeated timeouts don't flood
        // the log.
        if (Status == ClockStatus.Running)
        {
            Logger.LogWarning($"{this}: Timeout while reading data");
        }

        Status = ClockStatus.Error;
    }
    }

    private void ProcessPassing(PelvaNorMessage message)
    {
        // Invoke is synchronous, so the message is fully handled on the UI thread before the next
        // one is processed; Loops is read there.
        Application.Current?.Dispatcher?.Invoke(DispatcherPriority.Normal, new Action(() =>
        {
            // Loop ids are strings, so LoopId 3 matches a loop whose Id is "3".
            var loop = Loops.FirstOrDefault(x => x.Id == message.LoopId.ToString());
            if (loop is null) return;

            var json = message.Serialize();
            Passing?.Invoke(this,
                new TransponderPassageEventArgs(loop, message.TransponderId, message.Time, json,
                    message.NormalizedStrength, message.Hits));
            Logger.LogDebug($"Received Passing(TransponderId: {message.TransponderId}, LoopId: {message.LoopId}, Time: {message.Time})");
        }));
    }

    private void ProcessStartPulse(PelvaNorMessage message)
    {
        Application.Current?.Dispatcher?.Invoke(DispatcherPriority.Normal, new Action(() =>
        {
            if (Loops.FirstOrDefault(x => x.Id == message.LoopId.ToString()) is null) return;
            
            // The running clock is realigned to the decoder's pulse time before listeners are told
            // of the pulse.
            _runningClock.SyncTime(message.Time);
            
            var json = message.Serialize();
            StartPulse?.Invoke(this, new TransponderPassageEventArgs(null, null, message.Time, json));
            Logger.LogDebug($"Received StartPulse(DecoderId: {message.LoopId}, Time: {message.Time})");
        }));
    }

    public override JObject Serialize()
    {
        var loopsArray = new JArray();
        foreach (var loop in Loops)
        {
            loopsArray.Add(JToken.FromObject(loop));
        }
        
        return new JObject(new JObject(
            new JProperty("Type", GetType().FullName),
            new JProperty("Port", Port.Serialize()),
            new JProperty("Loops", new JArray(loopsArray))
            ));
    }

    public static PelvaNorImporter Deserialize(JObject json, ILoggerFactory loggerFactory)
    {
        // The stored port type name chooses which port to build; an unknown name throws
        // ArgumentException.
        var portJson = (string)json["Port"]["PortType"];
        IPort device;
        switch (portJson)
        {
            case "FenraTor.Port.Concrete.IO.SerialPort":
                device = new Concrete.IO.SerialPort(loggerFactory, (string)json["Port"]["PortName"],
                    (int)json["Port"]["BaudRate"]);
                break;
            case "FenraTor.Port.Concrete.IO.TcpServerPort":
                device = new TcpServerPort(loggerFactory, (int)json["Port"]["LocalPort"]);
                break;
            default:
                throw new ArgumentException("Unable to deserialize port from settings");
        }

        var clock = new PelvaNorImporter(loggerFactory, device);
        foreach (var loop in json["Loops"]!)
        {
            clock.Loops.Add(loop.ToObject<TransponderLoop>());
        }

        return clock;
    }

    public override ITimingDevice DeepCopy()
    {
        // The copy shares the same Port, running clock and event subscribers as the original; only
        // Loops is replaced below.
        var copy = (PelvaNorImporter)MemberwiseClone();
        copy.Status = ClockStatus.Created;
        
        // Deep copy loops
        var loops = copy.Loops.Select(loop => new TransponderLoop
        {
            Id = loop.Id,
            Name = loop.Name,
            Location = loop.Location,
            Position = loop.Position,
            InnerLaneCorrection = loop.InnerLaneCorrection,
            OuterLaneCorrection = loop.OuterLaneCorrection,
            StartChannel = loop.StartChannel,
            StartOffset = loop.StartOffset,
            PassingOffset = loop.PassingOffset
        });
        // Loops are built from new objects, so edits to the copy's loops leave the original
        // unchanged.
        copy.Loops = new List<TransponderLoop>(loops);
        
        return copy;
    }

    public event EventHandler<RunningTimeUpdateEventArgs>? RunningTimeUpdate;
    public override event EventHandler<TransponderPassageEventArgs>? Passing;
    public override event EventHandler<PulseEventArgs>? StartPulse;
    
    private class PelvaNorMessage
    {
        /// <summary>
        /// For example, "01:02:03.45" gives 3600 + 120 + 3.45 = 3723.45 seconds. Only the seconds
        /// part is parsed with the invariant culture.
        /// </summary>
        private decimal DecodeTimeString(string timeString)
        {
            // Expected format: HH:mm:ss.xx
            var parts = timeString.Split(':');
            var hours = int.Parse(parts[0]);
            var minutes = int.Parse(parts[1]);
            var seconds = decimal.Parse(parts[2], CultureInfo.InvariantCulture);
            return hours * 3600m + minutes * 60m + seconds;
        }

        public PelvaNorMessage(string[] data)
        {
        try
        {
            Id = int.Parse(data[0]);
            TransponderId = data[1];
            // A message with this transponder id is treated as a start pulse rather than a
            // passing.
            IsAuxMessage = TransponderId == "_____127";
            Time = DecodeTimeString(data[3]);
            // These optional fields use TryParse, so a bad value leaves zero instead of setting
            // Error.
            if (!IsAuxMessage)
            {
                if (int.TryParse(data[5], out var hits))
                    Hits = hits;
                if (int.TryParse(data[6], out var strength))
                    Strength = strength;
                if (decimal.TryParse(data[13], out var battery))
                    Battery = battery;
                if (decimal.TryParse(data[14], out var temperature))
                    Temperature = temperature;
            }
            // These are parsed after the time, so if an earlier field fails they stay at zero, and
            // the message then matches only a loop whose Id is "0".
            RadioChannel = int.Parse(data[9]);
            LoopId = int.Parse(data[10]);
        }
        catch (Exception ex) when (ex is ArgumentNullException or ArgumentException or FormatException or OverflowException)
        {
            Error = "Could not decode field";
        }
        catch (IndexOutOfRangeException)
        {
            // Since the caller guarantees 16 fields, this arises from a time field with fewer than
            // three colon-separated parts.
            Error = "Index not set to a field";
        }
        }

        public int LoopId { get; }
        public int RadioChannel { get; }
        public decimal Temperature { get; }
        public decimal Battery { get; }
        public int Strength { get; }
        public int Hits { get; }
        public decimal Time { get; }
        public bool IsAuxMessage { get; }
        public string TransponderId { get; }
        public int Id { get; }
    public string? Error { get; }
    public bool HasError => !string.IsNullOrEmpty(Error);
    /// <summary>
    /// Scales a range of 128 to a percentage, so 64 gives 50 and 200 gives 156, since there is no
    /// upper clamp; zero or negative values give 0.
    /// </summary>
    public int NormalizedStrength => Strength <= 0 ? 0 : Convert.ToInt32((decimal)Strength / 128 * 100);


    /// <summary>
    /// Builds the JSON text sent with each event; it leaves out RadioChannel and Temperature.
    /// </summary>
    public string Serialize()
    {
        return new JObject(
            new JProperty("TransponderId", TransponderId),
            new JProperty("Id", Id),
            new JProperty("LoopId", LoopId),
            new JProperty("Time", Time),
            new JProperty("Battery", Battery),
            new JProperty("Hits", Hits),
            new JProperty("Strength", Strength)
        ).ToString();
    }
    }
}
