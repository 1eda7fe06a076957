using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using FenraTor.Port.Abstract;
using FenraTor.Port.Concrete.IO;
using FenraTor.Port.Concrete.IO.EventArgs;
using FenraTor.Port.Concrete.IO.Exceptions;
using FenraTor.Port.Support;

namespace FenraTor.Port.Concrete.Protocols.Competition.Alge
{
    /// <summary>
    /// ALGE TdC 8001 on one serial port, or on two (MultiSerialPort) whose lines are merged. It
    /// prints ALGE timing lines ending in CR, as the Timy does: "0012 C1  12:34:56.1234 00" is start
    /// number 12 on channel C1 at that time of day ("M" after the channel marks a manual time); a
    /// line with a time but no channel is a running time. C0 is the start; every other channel is a
    /// passage. Times are reported as race times: the start is 0 and a passage is its time minus
    /// the last start's, so the PC stopwatch gives the running time.
    /// </summary>
    public sealed class AlgeTdC8001 : CompetitionClockBase
    {
        private static readonly Regex LineRegex = new(
            @"^\s*(\d{1,5})?\s*(C(\d)[M\s]+)?(\d{2}):(\d{2}):(\d{2}\.\d{1,4})",
            RegexOptions.Compiled);

        private readonly SystemTimeRunningClock _runningClock = new(100, ClockMode.StopWatch);
        private decimal? _startTime;

        public AlgeTdC8001(ILoggerFactory loggerFactory, IPort port) : base(loggerFactory.CreateLogger<AlgeTdC8001>(), port)
        {
            if (port is SerialPort serial)
                serial.NewLine = "\r";
            if (port is MultiSerialPort multi)
                multi.Ports.ForEach(x => x.NewLine = "\r");
            _runningClock.RunningTimeUpdate += OnRunningClockUpdate;
        }

        public override event EventHandler<RunningTimeUpdateEventArgs> RunningTimeUpdate;
        public override event EventHandler<PulseEventArgs> StartPulse;
        public override event EventHandler<CompetitionClockPassageEventArgs> Passing;

        public override bool Initialize()
        {
            Status = ClockStatus.Initializing;
            Port.DataReceived -= OnDataReceived;
            try
            {
                Port.Open();
                Port.Initialize();
                Port.DataReceived += OnDataReceived;
                Status = ClockStatus.Running;
                return true;
            }
            catch (IOTimeoutException)
            {
                Logger.LogWarning($"{this}: Timeout while initializing clock");
            }
            catch (IOPortException exception)
            {
                Logger.LogError(exception, $"{this}: Error initializing port: {exception.Message}");
            }

            Status = ClockStatus.Error;
            return false;
        }

        private void OnDataReceived(object sender, IODataReceivedEventArgs e)
        {
            if (Status != ClockStatus.Running && Status != ClockStatus.Error) return;
            var match = LineRegex.Match(e.Data ?? string.Empty);
            if (!match.Success) return;
            Status = ClockStatus.Running;

            var time = int.Parse(match.Groups[4].Value, CultureInfo.InvariantCulture) * 3600m +
                       int.Parse(match.Groups[5].Value, CultureInfo.InvariantCulture) * 60m +
                       decimal.Parse(match.Groups[6].Value, CultureInfo.InvariantCulture);
            var cnr = match.Groups[1].Success ? int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) : 0;

            if (!match.Groups[2].Success)
            {
                // The device's running time realigns the stopwatch once a start is known.
                if (_startTime.HasValue) _runningClock.SyncTime(RaceTime(time));
                return;
            }

            if (match.Groups[3].Value == "0")
            {
                // Both devices of a dual setup may report the same start: one within a second of
                // the last start is dropped.
                if (_startTime.HasValue && Math.Abs(time - _startTime.Value) < 1m) return;
                _startTime = time;
                _runningClock.Reset();
                UiDispatch.Post(() => StartPulse?.Invoke(this, new CompetitionClockPassageEventArgs(0m, e.Data, cnr)));
                return;
            }

            var raceTime = _startTime.HasValue ? RaceTime(time) : time;
            UiDispatch.Post(() => Passing?.Invoke(this, new CompetitionClockPassageEventArgs(raceTime, e.Data, cnr)));
        }

        /// <summary>
        /// Time since the last start; a start before midnight and a passage after it add a day.
        /// </summary>
        private decimal RaceTime(decimal time)
        {
            var raceTime = time - _startTime.GetValueOrDefault();
            return raceTime < 0 ? raceTime + 86400m : raceTime;
        }

        private void OnRunningClockUpdate(object sender, RunningClockUpdateEventArgs e)
        {
            if (Status != ClockStatus.Running || !_startTime.HasValue) return;
            UiDispatch.Post(() => RunningTimeUpdate?.Invoke(this, new RunningTimeUpdateEventArgs(e.RawTime)));
        }

        public override JObject Serialize() => new(new JObject(
            new JProperty("Type", GetType().FullName),
            new JProperty("Port", Port.Serialize())));

        public static AlgeTdC8001 Deserialize(JObject json, ILoggerFactory loggerFactory)
        {
            var portJson = json["Port"];
            IPort port = (string)portJson?["PortType"] switch
            {
                "FenraTor.Port.Concrete.IO.SerialPort" => new SerialPort(loggerFactory, (string)portJson["PortName"], (int)portJson["BaudRate"]),
                "FenraTor.Port.Concrete.IO.MultiSerialPort" => new MultiSerialPort(loggerFactory, portJson["Ports"]!.ToList(), Encoding.ASCII),
                _ => throw new ArgumentException("Unable to deserialize port from settings"),
            };
            return new AlgeTdC8001(loggerFactory, port);
        }

        /// <summary>
        /// As for the Timy, the copy shares the port, so the settings dialog edits the same
        /// connection.
        /// </summary>
        public override ITimingDevice DeepCopy() => (AlgeTdC8001)MemberwiseClone();

        public override void Dispose()
        {
            Status = ClockStatus.Disposing;
            Port.DataReceived -= OnDataReceived;
            _runningClock.RunningTimeUpdate -= OnRunningClockUpdate;
            _runningClock.Dispose();
            Port.Dispose();
        }

        public override string ToString() => $"ALGE TdC 8001<{Port}>";
    }
}
