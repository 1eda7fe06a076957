/*
 * Drives an ALGE Timy timer over a line-based text port. Initialize opens the port, sends a SYNA
 * clock sync where the port needs one, and then subscribes OnDataReceived. Each received line is
 * matched by a regex. Lines with a channel prefix become Pulse events with that input's offset
 * added, and bare times become RunningTimeUpdate events; both are raised on the WPF dispatcher.
 * Status moves through Created, Initializing, Running or Error, and Disposing, and incoming data
 * is acted on only while Running or Error. Inputs maps channels to trigger types and offsets, and
 * Serialize/Deserialize persist it along with the port settings.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using System.Windows;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using FenraTor.Port.Abstract;
using FenraTor.Port.Concrete.IO;
using FenraTor.Port.Concrete.IO.EventArgs;
using FenraTor.Port.Concrete.IO.Exceptions;

namespace FenraTor.Port.Concrete.Protocols.Optical.Alge
{
    public sealed class AlgeTimy : OpticalBase, ITimingLogDevice
    {
        private readonly ILogger<AlgeTimy> _logger;

        /// <summary>
        /// Group 1 is an optional channel prefix: C, one digit, then M or whitespace. Group 2 is
        /// the whole time, and groups 3, 4 and 5 are hours, minutes and seconds with one to four
        /// decimals. Example: "C1M 12:34:56.7890" gives prefix "C1M " and seconds "56.7890".
        /// </summary>
        private readonly Regex _timeStringRegex = new Regex(
            @"(C\d[M\s]+)?((\d{2}):(\d{2}):(\d{2}\.\d{1,4}))",
            RegexOptions.Compiled);

        private ClockStatus _status;

        public override ClockStatus Status
        {
            get { return _status; }
            set
            {
                // Equal values return early, so the log line and PropertyChanged fire only on real
                // transitions.
                if (value == _status) return;

                _status = value;

                _logger.LogInformation($"{this}: {_status}");
                RaisePropertyChanged();
            }
        }

        public override event EventHandler<OpticalPulseEventArgs>? Pulse;
        public override event EventHandler<RunningTimeUpdateEventArgs>? RunningTimeUpdate;

        /// <summary>
        /// This is a public field, not a property. Only channels listed here produce Pulse events.
        /// </summary>
        public ObservableCollection<AlgeInput> Inputs = new ObservableCollection<AlgeInput>();

        public AlgeTimy(ILoggerFactory loggerFactory, IPort port) : base(port)
        {
            _logger = loggerFactory.CreateLogger<AlgeTimy>();
            Status = ClockStatus.Created;

            // Only a SerialPort gets a carriage return as its line terminator, which ReadLine and
            // WriteLine then use in SynchronizeTime and LogTimingEventAsync.
            if (port is SerialPort serial)
                serial.NewLine = "\r";
        }

        public override string Name
        {
            get { return ToString()!; }
        }

        public override bool Initialize()
        {
            Status = ClockStatus.Initializing;

            // Removing the handler first keeps a repeated Initialize from attaching it twice.
            Port.DataReceived -= OnDataReceived;

            // The port must be open before SynchronizeTime writes to it.
            Port.Open();

            try
            {
                // The handler is attached only after the sync returns true. On every other path
                // the method ends in Error with no handler attached.
                if (SynchronizeTime())
                {
                    Port.Initialize();
                    Port.DataReceived += OnDataReceived;

                    Status = ClockStatus.Running;
                    return true;
                }
            }
            catch (IOTimeoutException)
            {
                _logger.LogWarning($"{this}: Timeout while initializing clock");
            }
            catch (IOPortException ex)
            {
                _logger.LogError(ex, $"{this}: Error initializing port: {ex.Message}");
            }

            Status = ClockStatus.Error;
            return false;
        }

        private bool SynchronizeTime()
        {
            // UDP ports skip the sync entirely and count as synchronized.
            if (Port is UdpClientPort)
                return true;

            // Sends local wall-clock time with four fractional digits, e.g. "SYNA14:05:09.1234".
            var syncString = string.Format(CultureInfo.InvariantCulture, "SYNA{0}", DateTime.Now.ToString("HH:mm:ss.ffff"));

            Port.WriteLine(syncString);

            // For the USB port the command is written, but no reply is read.
            if (Port is TimyUsbPort)
                return true;

            bool response = false;
            // Reads up to five reply lines and returns at the first one containing SYNA. After
            // five completed reads without it, response is still true.
            for (int i = 0; i < 5; i++)
            {
                var msg = Port.ReadLine();
                response = true;

                if (msg.Contains("SYNA"))
                {
                    return true;
                }
            }

            return response;
        }

        public override ITimingDevice DeepCopy()
        {
            // MemberwiseClone shares Port, logger, regex, status and current event subscribers
            // with the original. Only Inputs is rebuilt below, so editing the copy's inputs leaves
            // the original's untouched.
            var copy = (AlgeTimy)MemberwiseClone();

            //deep copy inputs
            var inputsCopy =
                copy.Inputs.Select(input => new AlgeInput
                {
                    Channel = input.Channel,
                    Offset = input.Offset,
                    TriggerType = input.TriggerType
                }).ToList();
            copy.Inputs = new ObservableCollection<AlgeInput>(inputsCopy);

            return copy;
        }

        public override void Dispose()
        {
            // Setting Disposing first makes OnDataReceived ignore data that still arrives before
            // the handler is removed.
            Status = ClockStatus.Disposing;

            Port.DataReceived -= OnDataReceived;
            Port.Dispose();
        }

        private void OnDataReceived(object? sender, IODataReceivedEventArgs e)
        {
            // Data is ignored before Initialize succeeds and after Dispose. A line arriving while
            // in Error puts the device back to Running.
            if (Status != ClockStatus.Running && Status != ClockStatus.Error) return;
            if (!Port.IsOpen) return;

            Status = ClockStatus.Running;

            try
            {
                var match = _timeStringRegex.Match(e.Data);

                // Lines without a recognizable hh:mm:ss time are dropped without logging.
                if (!match.Success || !match.Groups[2].Success) return;

                // Example: hours 12, minutes 34 and seconds 56.7890 give 43200 + 2040 + 56.7890 =
                // 45296.7890 seconds.
                var time = ParseTime(match.Groups[3].Value, match.Groups[4].Value, match.Groups[5].Value);

                // No channel prefix means a running-time display update; a prefix means a stopped
                // time from that channel.
                if (!match.Groups[1].Success)
                {
                    ProcessRunningTime(time);
                }
                else
                {
                    // The first two characters, e.g. "C1", are looked up in Channel, and the M or
                    // spaces after them are ignored.
                    var channel = GetChannel(match.Groups[1].Value.Substring(0, 2));
                    ProcessStoppedTime(e.Data, time, channel);
                }
            }
            catch (TimeoutException)
            {
                // The warning is logged only when the device was Running. The switch to Error lets
                // the next received line restore Running.
                if (Status == ClockStatus.Running)
                {
                    _logger.LogWarning($"{this}: Timeout while reading data");
                }

                Status = ClockStatus.Error;
            }
        }

        private void ProcessStoppedTime(string data, decimal? time, AlgeInput? channel)
        {
            // The raw line is logged before the null checks, so pulses from unassigned channels
            // still appear in the log.
            _logger.LogInformation($"{this}: Received Pulse '{data}'");

            if (time == null || channel == null) return;

            // The input's Offset is added in the same seconds unit, e.g. 45296.789 with offset
            // -0.05 gives 45296.739.
            time += channel.Offset;

            // Events are queued asynchronously on the WPF dispatcher. With no current Application,
            // no event is raised.
            Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                Pulse?.Invoke(this, new OpticalPulseEventArgs(channel.TriggerType, time.Value, data));
            });
        }

        private void ProcessRunningTime(decimal? time)
        {
            if (time == null)  return;

            Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                RunningTimeUpdate?.Invoke(this, new RunningTimeUpdateEventArgs(time.Value));
            });
        }

        internal static decimal? ParseTime(string time)
        {
            // Expects "hh:mm:ss" with optional fraction. Parts beyond the third are ignored, and
            // fewer than three give null. Example: "01:02:03.5" gives 3600 + 120 + 3.5 = 3723.5.
            string[] times = time.Split(':');

            if (times.Length < 3) return null;

            try
            {
                return
                    decimal.Parse(times[0], CultureInfo.InvariantCulture) * 3600M +
                    decimal.Parse(times[1], CultureInfo.InvariantCulture) * 60M +
                    decimal.Parse(times[2], CultureInfo.InvariantCulture);
            }
            catch (FormatException)
            {
                // Non-numeric parts yield null instead of an exception.
                return null;
            }
        }

        private decimal? ParseTime(string hours, string minutes, string seconds)
        {
            // The regex guarantees digits in each group, and the integer hours and minutes are
            // combined with the decimal seconds.
            return
                int.Parse(hours, CultureInfo.InvariantCulture) * 3600 +
                int.Parse(minutes) * 60 +
                decimal.Parse(seconds, CultureInfo.InvariantCulture);
        }

        private AlgeInput? GetChannel(Channel channel)
        {
            // If a channel is listed more than once, the first match wins. With no match, a
            // warning is logged and null is returned.
            var input = Inputs.FirstOrDefault(x => x.Channel == channel);
            if (input == null)
            {
                _logger.LogWarning($"{this}: Channel '{channel}' is not assigned as active");
            }

            return input;
        }

        private AlgeInput? GetChannel(string channel)
        {
            // Succeeds only when the text names a Channel member or is numeric. Otherwise an error
            // is logged and the pulse is dropped.
            if (Enum.TryParse(channel, out Channel ch))
            {
                return GetChannel(ch);
            }

            _logger.LogError($"{this}: {channel} could not be parsed as a channel");
            return null;
        }

        public override string ToString()
        {
            return $"ALGE Timy<{Port}>";
        }

        public async Task LogTimingEventAsync(ITimingLogEvent logEvent)
        {
            string msg = logEvent.ToLogString();
            // Text is cut to 24 characters and sent as one line prefixed with DTP.
            if (msg.Length > 24)
                msg = msg.Substring(0, 24);
            await Port.WriteLineAsync($"DTP{msg}");
        }

        public override JObject Serialize()
        {
            var inputs = new JArray();

            foreach (var input in Inputs)
            {
                inputs.Add(new JObject(
                    new JProperty("Channel", input.Channel),
                    new JProperty("TriggerType", input.TriggerType),
                    new JProperty("Offset", input.Offset)
                ));
            }

            // Stores the full type name, the port's own settings and one object per input with its
            // enum values and offset.
            return new JObject(new JObject(
                new JProperty("Type", GetType().FullName),
                new JProperty("Port", Port.Serialize()),
                new JProperty("Inputs", new JArray(inputs))
            ));
        }

        public static AlgeTimy Deserialize(JObject json, ILoggerFactory loggerFactory)
        {
            IPort port;

            // The port is chosen by the full type name stored under Port.PortType, and each case
            // reads that port's own settings. Any other type throws ArgumentException.
            switch ((string)json["Port"]!["PortType"]!)
            {
                case "FenraTor.Port.Concrete.IO.TimyUsbPort":
                    port = new TimyUsbPort(
                            loggerFactory
                        );
                    break;
                case "FenraTor.Port.Concrete.IO.SerialPort":
                    port = new SerialPort(
                            loggerFactory,
                            (string)json["Port"]!["PortName"]!,
                            (int)json["Port"]!["BaudRate"]!
                        );
                    break;
                case "FenraTor.Port.Concrete.IO.UdpClientPort":
                    port = new UdpClientPort(
                            loggerFactory,
                            (int)json["Port"]!["LocalPort"]!,
                            (string)json["Port"]!["RemoteAddress"]!,
                            (int)json["Port"]!["RemotePort"]!
                        );
                    break;
                default:
                    throw new ArgumentException("Unable to deserialize port from settings");
            }

            var alge = new AlgeTimy(loggerFactory, port);

            // Inputs must be present. Each token's Channel and TriggerType must convert to int and
            // Offset to decimal, or the casts throw.
            foreach (var token in json["Inputs"]!)
            {
                alge.Inputs.Add(new AlgeInput
                    {
                        Channel = (Channel)(int)token["Channel"]!,
                        TriggerType = (TriggerType)(int)token["TriggerType"]!,
                        Offset = (decimal)token["Offset"]!
                    }
                );
            }

            return alge;
        }
    }
}
