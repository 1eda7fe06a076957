/*
 * Driver for a Swiss Timing Quantum clock over a serial or TCP port, where messages end in ETX.
 * Initialize opens the port and subscribes PortOnDataReceived. That handler splits the incoming
 * text into messages and routes TL time-of-day messages to ProcessRunningTime and TA pulse
 * messages to ProcessPulse; both convert an HHMMSS.fraction time into seconds. Pulses on
 * configured Inputs get their offset added, resync the internal running clock and raise Pulse on
 * the UI dispatcher. UseSystemRunningClock selects whether RunningTimeUpdate comes from the
 * clock's TL messages or from the internal running clock.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using Newtonsoft.Json.Linq;
using FenraTor.Port.Abstract;
using FenraTor.Port.Concrete.IO;
using FenraTor.Port.Concrete.IO.EventArgs;
using FenraTor.Port.Concrete.IO.Exceptions;
using FenraTor.Port.Concrete.Protocols.Optical.Alge;
using System.Text.RegularExpressions;
using FenraTor.Port.Support;
using Microsoft.Extensions.Logging;
using System.Globalization;

namespace FenraTor.Port.Concrete.Protocols.Optical.SwissTiming;

public class StQuantum : OpticalBase
{
    private readonly ILogger<StQuantum> _logger;

    /// <summary>
    /// When true, TL messages are ignored and RunningTimeUpdate is fed from _runningClock instead;
    /// Serialize stores this flag.
    /// </summary>
    public bool UseSystemRunningClock { get; set; } = false;

    /// <summary>
    /// Captures hours, minutes and seconds-with-fraction from the first match anywhere in the text;
    /// ParseTime does the conversion.
    /// </summary>
    private readonly Regex _timeRegex = new("(\\d{2})(\\d{2})(\\d{2}.\\d+)", RegexOptions.Compiled);

    public ObservableCollection<AlgeInput> Inputs = new();

    /// <summary>
    /// Internal clock that is resynced on every accepted pulse. Its updates are forwarded only
    /// while Status is Running and UseSystemRunningClock is set.
    /// </summary>
    private readonly SystemTimeRunningClock _runningClock;

    public StQuantum(ILoggerFactory loggerFactory, IPort port) : base(port)
    {
        _logger = loggerFactory.CreateLogger<StQuantum>();

        _runningClock = new SystemTimeRunningClock(100, ClockMode.StopWatch);
        _runningClock.RunningTimeUpdate += RunningClockOnRunningTimeUpdate;

        // Both port kinds are set to treat ETX as the line terminator, matching the split in
        // PortOnDataReceived.
        if (Port is SerialPort serialPort)
            serialPort.NewLine = "\x03";

        if (Port is TcpClientPort clientPort)
            clientPort.LineTerminator = "\x03";

        Status = ClockStatus.Created;
    }

    private void RunningClockOnRunningTimeUpdate(object? sender, RunningClockUpdateEventArgs e)
    {
        // Ticks are dropped unless the clock is running and configured to use this source. Since
        // ProcessRunningTime returns when the flag is set, the two running-time sources never both
        // report.
        if (Status is not ClockStatus.Running || !UseSystemRunningClock) return;

        Application.Current?.Dispatcher?.BeginInvoke(new Action(() =>
        {
            RunningTimeUpdate?.Invoke(this, new RunningTimeUpdateEventArgs(Convert.ToDecimal(e.RawTime)));
        }));
    }

    public override string Name => ToString();
    public override ClockStatus Status { get; set; }

    public override string ToString() => $"Quantum<{Port}>";

    public override event EventHandler<OpticalPulseEventArgs>? Pulse;
    public override event EventHandler<RunningTimeUpdateEventArgs>? RunningTimeUpdate;

    public override bool Initialize()
    {
        Status = ClockStatus.Initializing;

        // Unsubscribing first keeps a repeated Initialize from attaching the handler twice.
        Port.DataReceived -= PortOnDataReceived;
        // Open is outside the try, so its failures propagate to the caller instead of setting
        // Error status.
        Port.Open();

        try
        {
            //Run the initialize command
            Port.Initialize();
            Port.DataReceived += PortOnDataReceived;
            Status = ClockStatus.Running;
            return true;
        }
        catch (IOTimeoutException)
        {
            _logger.LogWarning($"{this}: Timeout while initializing clock");
        }
        catch (IOPortException ex)
        {
            _logger.LogError(ex, $"{this}: Error initializing port: {ex.Message}");
        }

        // This is reached only after a caught timeout or port error; the data handler stays
        // unsubscribed.
        Status = ClockStatus.Error;

        return false;
    }

    private void PortOnDataReceived(object? sender, IODataReceivedEventArgs e)
    {
        // A chunk may hold several messages. Pieces shorter than the two-character type, such as
        // the empty tail after a final ETX, are skipped below.
        var messages = e.Data.Split('\x03');
        foreach (var message in messages)
        {
            // Strips any STX/ETX framing left around the message.
            var cleanData = message.Trim('\x02', '\x03');

            //Each message has 2 chars as message type descriptor
            if (cleanData.Length < 2) continue;
            var type = cleanData[..2];

            // Message types other than TL and TA are ignored.
            switch (type)
            {
                case "TL": //Time of the day
                    ProcessRunningTime(cleanData);
                    break;
                case "TA": //Pulse event
                    ProcessPulse(cleanData);
                    break;
            }
        }
    }

    private void ProcessPulse(string data)
    {
        //{STX}TA03000113.0923242{ETX}
        Console.WriteLine(data);
        // The message needs at least the type, the two-digit channel and some time text.
        if (data.Length < 6) return;

        // With the sample above, data[4..] is 000113.0923242, which gives 0*3600 + 1*60 +
        // 13.0923242 = 73.0923242 seconds.
        var time = ParseTime(data[4..]);

        // Characters 2-3 are the channel; for example, 03 becomes 3 before the cast to the Alge
        // enum.
        if (!int.TryParse(data.Substring(2, 2), NumberStyles.Number, CultureInfo.InvariantCulture, out var channel))
            return;

        if (time is null)
            return;

        var input = GetChannel((Alge.Channel)channel);
        if (input == null)
            return;

        time += input.Offset;

        // Pulses resync the internal running clock even when UseSystemRunningClock is false.
        _runningClock.SyncTime(time.Value);

        Application.Current?.Dispatcher?.BeginInvoke(new Action(() =>
            Pulse?.Invoke(this, new OpticalPulseEventArgs(input.TriggerType, time.Value, data))));
    }

    /// <summary>
    /// Returns hours*3600 + minutes*60 + seconds from the first regex match, or null when nothing
    /// matches.
    /// </summary>
    private decimal? ParseTime(string data)
    {
        var match = _timeRegex.Match(data);

        if (!match.Success) return null;

        return decimal.Zero
               + int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) * 3600
               + int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture) * 60
               + decimal.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Public lookup from channel to configured input. It returns null and logs a warning for
    /// unassigned channels; if several inputs share a channel, the first one wins.
    /// </summary>
    public AlgeInput? GetChannel(Alge.Channel channel)
    {
        var input = Inputs.FirstOrDefault(x => x.Channel == channel);

        if (input == null)
        {
            _logger.LogWarning($"{this}: Channel '{channel}' is not assigned as active");
        }

        return input;
    }

    private void ProcessRunningTime(string data)
    {
        if (UseSystemRunningClock) return;
        // TL has no channel field, so the time text starts right after the two-character type.
        var time = ParseTime(data[2..]);

        if (time is not null)
        {
            Application.Current?.Dispatcher?.BeginInvoke(new Action(() =>
                RunningTimeUpdate?.Invoke(this, new RunningTimeUpdateEventArgs(time.Value))));
        }
    }

    public override JObject Serialize()
    {
        var inputs = new JArray();
        foreach (var input in Inputs)
        {
            inputs.Add(new JObject
            {
                new JProperty(nameof(AlgeInput.Channel), input.Channel),
                new JProperty(nameof(AlgeInput.TriggerType), input.TriggerType),
                new JProperty(nameof(AlgeInput.Offset), input.Offset),
            });
        }

        var data = new JObject
        {
            new JProperty("Type", GetType().FullName),
            new JProperty(nameof(Port), Port.Serialize()),
            new JProperty(nameof(Inputs), new JArray(inputs)),
            new JProperty(nameof(UseSystemRunningClock), new JValue(UseSystemRunningClock)),
        };
        // Same shape as the other optical clocks, plus UseSystemRunningClock.
        return new JObject(data);
    }

    public static StQuantum Deserialize(JObject json, ILoggerFactory loggerFactory)
    {
        IPort port;

        var portType = (string)json[nameof(Port)]![nameof(Port.PortType)]!;

        // Serial and TCP client ports are supported; PortType must equal one of their full type
        // names, otherwise an ArgumentException is thrown.
        switch (portType)
        {
            case var _ when portType == typeof(SerialPort).FullName:
                port = new SerialPort(loggerFactory, (string)json[nameof(Port)]![nameof(SerialPort.PortName)]!,
                    (int)json[nameof(Port)]![nameof(SerialPort.BaudRate)]!);
                break;
            case var _ when portType == typeof(TcpClientPort).FullName:
                port = new TcpClientPort(loggerFactory, (int)json[nameof(Port)]![nameof(TcpClientPort.RemotePort)]!,
                    (string)json[nameof(Port)]![nameof(TcpClientPort.RemoteAddress)]!);
                break;
            default:
                throw new ArgumentException($"Unable to deserialize port from settings");
        }

        var clock = new StQuantum(loggerFactory, port);
        // A missing or null key defaults to false.
        clock.UseSystemRunningClock = json[nameof(UseSystemRunningClock)]?.Value<bool?>() ?? false;
        foreach (var input in json[nameof(Inputs)]!)
        {
            clock.Inputs.Add(new AlgeInput
            {
                Channel = (Alge.Channel)(int)input[nameof(AlgeInput.Channel)]!,
                TriggerType = (TriggerType)(int)input[nameof(AlgeInput.TriggerType)]!,
                Offset = (decimal)input[nameof(AlgeInput.Offset)]!,
            });
        }

        return clock;
    }

    public override ITimingDevice DeepCopy()
    {
        // The shallow clone shares Port, _runningClock, the logger and the current event
        // subscribers with the original; only Inputs gets new AlgeInput objects.
        var result = (StQuantum)MemberwiseClone();
        var newList = Inputs.Select(input => new AlgeInput
        {
            Channel = input.Channel,
            Offset = input.Offset,
            TriggerType = input.TriggerType,
        }).ToList();
        result.Inputs = new ObservableCollection<AlgeInput>(newList);

        return result;
    }

    public override void Dispose()
    {
        Status = ClockStatus.Disposing;

        Port.DataReceived -= PortOnDataReceived;
        Port.Dispose();
    }
}
