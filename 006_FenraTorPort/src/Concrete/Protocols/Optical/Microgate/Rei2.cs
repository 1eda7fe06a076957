/*
 * Reads REI-2 frames from a port, turns them into optical pulse and running-time events, and
 * writes timing log lines back out. Initialize opens the port and attaches OnDataReceived. That
 * handler drops data unless the status allows it, then picks a decoder by the frame's first
 * character and exact length. The decoders read fixed-position fields, map the device channel to
 * an entry in Inputs, add that entry's offset and raise events on the WPF dispatcher. Serialize
 * and Deserialize persist the port settings and Inputs.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using FenraTor.Port.Abstract;
using FenraTor.Port.Concrete.IO;
using FenraTor.Port.Concrete.IO.EventArgs;
using FenraTor.Port.Concrete.IO.Exceptions;

namespace FenraTor.Port.Concrete.Protocols.Optical.Microgate;

/// <summary>
/// Interoperability class for optical devices using a REI-2 protocol output, such as the Microgate Video One. 
/// </summary>
public class Rei2 : OpticalBase, ITimingLogDevice
{
    private readonly ILogger<Rei2> _logger;
    private ClockStatus _status;

    /// <summary>
    /// Channel assignments. A decoded channel produces a pulse only if an entry with that Channel
    /// exists here, and the first match supplies the trigger type and offset.
    /// </summary>
    public ObservableCollection<Rei2Input> Inputs = new();

    public Rei2(ILoggerFactory loggerFactory, IPort port) : base(port)
    {
        _logger = loggerFactory.CreateLogger<Rei2>();

        // Only serial ports get CRLF line endings here; other port types keep their own setting.
        if (port is SerialPort serialPort) serialPort.NewLine = "\r\n";

        Status = ClockStatus.Created;
    }

    /// <inheritdoc />
    public override string Name => ToString();

    /// <inheritdoc />
    public override string ToString()
    {
        return $"REI2<{Port}>";
    }

    public async Task LogTimingEventAsync(ITimingLogEvent logEvent)
    {
        var encodedMessage = logEvent.ToLogString();

        // The encoded event is sent as one line, prefixed with the U+0019 control character.
        var line = $"\u0019{encodedMessage}";
        await Port.WriteLineAsync(line);
    }

    /// <inheritdoc />
    public override ClockStatus Status
    {
        get => _status;
        set
        {
            // Assigning the current status again does nothing, so logging and PropertyChanged fire
            // only on real transitions.
            if (value == _status) return;
            _status = value;

            _logger.LogInformation($"{this}: {_status}");
            RaisePropertyChanged(nameof(Status));
        }
    }

    /// <inheritdoc />
    public override event EventHandler<OpticalPulseEventArgs>? Pulse;

    /// <inheritdoc />
    public override event EventHandler<RunningTimeUpdateEventArgs>? RunningTimeUpdate;

    /// <inheritdoc />
    public override bool Initialize()
    {
        Status = ClockStatus.Initializing;

        //Bugfix for auto-unsubscribe from data
        Port.DataReceived -= OnDataReceived;

        // Detaching before attaching again leaves exactly one OnDataReceived subscription after
        // repeated Initialize calls. Open sits outside the try, so its exceptions reach the caller
        // and the status stays Initializing.
        Port.Open();

        try
        {
            Port.Initialize();
            Port.DataReceived += OnDataReceived;

            Status = ClockStatus.Running;
            return true;
        }
        catch (IOTimeoutException)
        {
            _logger.LogWarning($"{this}: Timeout while initializing clock");
        }
        catch (IOPortException e)
        {
            _logger.LogError(e, $"{this}: Error initializing port: {e.Message}");
        }

        // Reached only after an IOTimeoutException or IOPortException inside the try; the handler
        // is then not attached, because the += comes after Port.Initialize.
        Status = ClockStatus.Error;
        return false;
    }

    private void OnDataReceived(object? sender, IODataReceivedEventArgs e)
    {
        // The guard applies to both statuses. Data is handled only while the status is Running or
        // Error and the port is open, so frames arriving while Created, Initializing or Disposing
        // are dropped.
        switch (Status)
        {
            case ClockStatus.Running or ClockStatus.Error when Port.IsOpen:
                break;
            default:
                return;
        }

        // Any accepted data moves an Error status back to Running, even a frame too short to
        // decode.
        Status = ClockStatus.Running;
        if (e.Data.Length <= 2)
            return;

        // Frames are matched on first character and exact length. For example, a 0x10 frame of 49
        // characters, or any other leading character, is ignored without logging.
        switch (e.Data[0])
        {
            case '\x10' when e.Data.Length == 50:
                DecodeExtendedMessage(e.Data);
                break;
            case '\x14' when e.Data.Length == 31:
                DecodeReducedMessage(e.Data);
                break;
        }
    }

    /// <inheritdoc />
    public override JObject Serialize()
    {
        // Each input is stored as Channel, TriggerType and Offset, the same keys Deserialize reads
        // back.
        var inputs = new JArray();
        foreach (var input in Inputs)
            inputs.Add(new JObject(
                new JProperty(nameof(input.Channel), input.Channel),
                new JProperty(nameof(input.TriggerType), input.TriggerType),
                new JProperty(nameof(input.Offset), input.Offset)));

        return new JObject(
            new JObject(
                new JProperty("Type", GetType().FullName),
                new JProperty(nameof(Port), Port.Serialize()),
                new JProperty(nameof(Inputs), new JArray(inputs))));
    }

    /// <summary>
    /// Deserialize a message into an optical transponder object
    /// </summary>
    /// <param name="json">the message in JSON form</param>
    /// <param name="loggerFactory"></param>
    /// <returns>the deserialized object</returns>
    public static Rei2 Deserialize(JObject json, ILoggerFactory loggerFactory)
    {
        // Only the serial port type name is accepted, with its name and baud rate taken from the
        // Port object; any other type throws ArgumentException.
        var port = (string)json["Port"]![nameof(Port.PortType)]! ==
                   "FenraTor.Port.Concrete.IO.SerialPort"
            ? new SerialPort(loggerFactory, (string)json["Port"]![nameof(SerialPort.PortName)]!,
                (int)json["Port"]![nameof(SerialPort.BaudRate)]!)
            : throw new ArgumentException("Unable to deserialize port from settings");

        var handler = new Rei2(loggerFactory, port);
        // Channel and TriggerType are stored as integers and cast back to their enums; Offset is
        // read as a decimal.
        foreach (var input in (JArray)json[nameof(Inputs)]!)
            handler.Inputs.Add(new Rei2Input
            {
                Channel = (Channel)(int)input[nameof(Channel)]!,
                TriggerType = (TriggerType)(int)input[nameof(TriggerType)]!,
                Offset = (decimal)input["Offset"]!
            });

        return handler;
    }

    /// <inheritdoc />
    public override ITimingDevice DeepCopy()
    {
        // MemberwiseClone shares the port and logger with the original. Only Inputs is rebuilt, so
        // editing the copy's channel assignments leaves the original's untouched.
        var copy = (Rei2)MemberwiseClone();
        var inputs = copy.Inputs.Select(input => new Rei2Input
            { Channel = input.Channel, Offset = input.Offset, TriggerType = input.TriggerType });
        copy.Inputs = new ObservableCollection<Rei2Input>(inputs);
        return copy;
    }

    /// <inheritdoc />
    public override void Dispose()
    {
        // Setting Disposing first makes OnDataReceived discard anything that arrives before the
        // handler is detached.
        Status = ClockStatus.Disposing;

        Port.DataReceived -= OnDataReceived;
        Port.Dispose();
    }

    private void DecodeReducedMessage(string data)
    {
        // Reduced frames need 'B' at index 8 and carry a running time at characters 9 to 18. No
        // channel offset is applied to this time.
        if (data[8] != 'B')
        {
            _logger.LogWarning($"{this}: Invalid message type: ${data}");
            return;
        }

        // A null time means the field failed to parse and was already logged. Without a WPF
        // application, no event is raised.
        var time = DecodeTimeString(data.Substring(9, 10));
        if (time is not null)
            Application.Current?.Dispatcher.BeginInvoke(() =>
                RunningTimeUpdate?.Invoke(this, new RunningTimeUpdateEventArgs(time.Value)));
    }

    private void DecodeExtendedMessage(string data)
    {
        // Extended frames need 'O' at index 4 and '0' at index 29 before the channel (characters
        // 23 to 25) and the time (characters 30 to 39) are read.
        if (data[4] != 'O')
        {
            _logger.LogWarning($"{this}: Invalid Program Message: ${data}");
            return;
        }

        if (data[29] != '0')
        {
            _logger.LogWarning($"{this}: Invalid Time Message: ${data}, {data[28]}");
            return;
        }

        var optical = DecodeChannel(data.Substring(23, 3));
        var time = DecodeTimeString(data.Substring(30, 10));

        if (optical is null || time is null)
            return;

        // An unparsed channel, or one with no entry in Inputs, ends processing without an event.
        var channel = GetInput(optical.Value);
        if (channel is null) return;
        // The input's offset shifts the device time; for example, 3723.5 with an Offset of -0.02
        // gives 3723.48. The raw frame travels with the pulse.
        time += channel.Offset;

        Application.Current?.Dispatcher.BeginInvoke(() =>
            Pulse?.Invoke(this, new OpticalPulseEventArgs(channel.TriggerType, time.Value, data)));
    }

    private Channel? DecodeChannel(string input)
    {
        try
        {
            // Several device codes map to each channel; for example, "115" parses to 115 and
            // becomes STOP. Codes outside the table return null without logging, while non-numeric
            // text is logged and returns null.
            return int.Parse(input) switch
            {
                0 or 100 or 200 or 300 => Channel.START,
                1 or 101 or 301 => Channel.LAP,
                15 or 115 or 315 => Channel.STOP,
                16 or 116 => Channel.AUX,
                _ => null
            };
        }
        catch (FormatException e)
        {
            _logger.LogError(e, $"{this}: {input} could not be parsed as a channel: {e.Message}");
        }

        return null;
    }

    private Rei2Input? GetInput(Channel channel)
    {
        // With duplicate entries for a channel, the first in the collection wins; a missing entry
        // is logged as a warning.
        var input = Inputs.FirstOrDefault(x => x.Channel == channel);
        if (input is null)
            _logger.LogWarning($"{this}: Channel '{channel}' is not assigned as active");

        return input;
    }

    private decimal? DecodeTimeString(string input)
    {
        try
        {
            // The ten characters are hhmmss followed by ten-thousandths of a second. For example,
            // "0102035000" gives 3600 + 120 + 3 + 0.5 = 3723.5. A non-digit field throws
            // FormatException, which is logged and yields null.
            return int.Parse(input[..2]) * 3600 +
                   int.Parse(input.Substring(2, 2)) * 60 +
                   int.Parse(input.Substring(4, 2)) +
                   (decimal)int.Parse(input.Substring(6, 4)) / 10000;
        }
        catch (FormatException)
        {
            _logger.LogWarning($"{this}: Invalid message time value: ${input}");
        }

        return null;
    }
}
