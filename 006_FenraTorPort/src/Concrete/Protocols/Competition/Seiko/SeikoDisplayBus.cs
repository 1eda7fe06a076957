using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using FenraTor.Port.Abstract;
using FenraTor.Port.Concrete.IO;
using FenraTor.Port.Concrete.IO.EventArgs;
using FenraTor.Port.Concrete.IO.Exceptions;
using FenraTor.Port.Support;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;

// ReSharper disable InvertIf

namespace FenraTor.Port.Concrete.Protocols.Competition.Seiko
{
    /// <summary>
    /// Seiko Display Bus Device
    /// </summary>
    public class SeikoDisplayBus : CompetitionClockBase
    {
        /// <summary>
        /// Kept only so DeepCopy can pass it to Deserialize.
        /// </summary>
        private readonly ILoggerFactory _loggerFactory;
        private readonly SystemTimeRunningClock _runningClock;
        /// <summary>
        /// Filled with all four SeikoSkater keys in the constructor, so indexing by any enum value
        /// never misses.
        /// </summary>
        private readonly Dictionary<SeikoSkater, SeikoRaceData> _stateData;
        /// <summary>
        /// The lock covers only returning the dictionary reference; reads and writes of entries
        /// happen after it is released.
        /// </summary>
        private readonly object _lock = new ();
        /// <summary>
        /// Starting at construction time means a start pulse within one second of construction is
        /// dropped by the debounce.
        /// </summary>
        private DateTime _lastStartPulse = DateTime.Now;

        /// <summary>
        /// Seiko Display Bus Competition Clock
        /// </summary>
        public SeikoDisplayBus(ILoggerFactory loggerFactory, IPort port) :
            base(loggerFactory.CreateLogger<SeikoDisplayBus>(), port)
        {
            // A SerialPort is required because the constructor sets its NewLine.
            if (port is not SerialPort p)
                throw new NotImplementedException("SeikoDisplayBus only works on Serial Port");

            _loggerFactory = loggerFactory;
            p.NewLine = "\u0003";
            _stateData = new Dictionary<SeikoSkater, SeikoRaceData>
            {
                { SeikoSkater.White, new SeikoRaceData() },
                { SeikoSkater.Red, new SeikoRaceData() },
                { SeikoSkater.Yellow, new SeikoRaceData() },
                { SeikoSkater.Blue, new SeikoRaceData() },
            };
            // Its updates drive OnRunningTimeUpdate, which keeps the White and Yellow running
            // times current.
            _runningClock = new SystemTimeRunningClock(100, ClockMode.StopWatch);
            _runningClock.RunningTimeUpdate += OnRunningTimeUpdate;
        }

        private Dictionary<SeikoSkater, SeikoRaceData> StateData
        {
            get { lock (_lock) { return _stateData; } }
        }

        /// <summary>
        /// White's running time is the raw clock time, while Yellow's is measured from its own
        /// start offset. For example, with a Yellow start of 12.5 and a clock of 20.0, Yellow gets
        /// 7.5. Red and Blue are never updated here, and the event always carries the unadjusted
        /// clock time.
        /// </summary>
        private void OnRunningTimeUpdate(object sender, RunningClockUpdateEventArgs e)
        {
            var time = Convert.ToDecimal(e.RawTime);

            StateData[SeikoSkater.White].RunningTime = time;
            if (StateData[SeikoSkater.Yellow].StartTime < time)
                StateData[SeikoSkater.Yellow].RunningTime = time - StateData[SeikoSkater.Yellow].StartTime;

            // Invoke on UI Thread: 9 = System.Windows.Threading.DispatcherPriority.Normal
            Application.Current?.Dispatcher?.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Normal,
                (Action)delegate
                {
                    this.RunningTimeUpdate?.Invoke(this, new RunningTimeUpdateEventArgs(time));
                });
        }

        private void SerialPortOnDataReceived(object sender, IODataReceivedEventArgs e)
        {
            if (!IsValidMessage(e.Data)) return;

            var dataType = e.Data.Substring(1, 2);
            var data = e.Data.Substring(3, e.Data.Length - 3);

            if (string.IsNullOrEmpty(data)) return;

            switch (dataType)
            {
                case "AA":
                    StateData[SeikoSkater.White].Cnr = ParseCnr(data);
                    break;
                case "AI":
                    ProcessSplitTime(SeikoSkater.White, data);
                    break;
                case "AH":
                    if (data == "S") ProcessStartPulse(SeikoSkater.White);
                    break;
                
                case "CA":
                    StateData[SeikoSkater.Red].Cnr = ParseCnr(data);
                    break;
                case "CI":
                    ProcessSplitTime(SeikoSkater.Red, data);
                    break;

                case "GA":
                    StateData[SeikoSkater.Yellow].Cnr = ParseCnr(data);
                    break;
                case "GI":
                    ProcessSplitTime(SeikoSkater.Yellow, data);
                    break;

                case "IA":
                    StateData[SeikoSkater.Blue].Cnr = ParseCnr(data);
                    break;
                case "II":
                    ProcessSplitTime(SeikoSkater.Blue, data);
                    break;
                // CH counts as a White start, and both GH and IH count as a Yellow start; Red and
                // Blue have no start offset of their own.
                case "CH":
                    if (data == "S") ProcessStartPulse(SeikoSkater.White);
                    break;
                case "GH":
                case "IH":
                    if (data == "S") ProcessStartPulse(SeikoSkater.Yellow);
                    break;
                // EI carries a time that the running clock is resynced to.
                case "EI":
                    SyncRunningTime(data);
                    break;
                case "BH":
                case "DH":
                case "FH":
                case "HH":
                case "JH":
                case "KI":
                default:
                    break;
            }
        }

        private void SyncRunningTime(string data)
        {
            // If the time cannot be parsed, the running clock is left unchanged.
            var parsedData = ParseTime(data.Trim());
            if (parsedData != null)
                _runningClock.SyncTime((decimal)parsedData);
        }

        private void ProcessStartPulse(SeikoSkater skater)
        {
            // Debounce start pulse - no use-case that would require sub-second start pulses
            var currentTime = DateTime.Now;
            // The debounce is shared by both start types, so a Yellow start within one second of a
            // White start is also dropped.
            if (currentTime - _lastStartPulse < TimeSpan.FromSeconds(1))
                return;
            _lastStartPulse = currentTime;

            Logger.LogInformation("SeikoDisplayBus: Received Start Pulse - " + skater);

            // A White start zeroes White's times, raises a start pulse at 0 and resets the running
            // clock for everyone.
            if (skater == SeikoSkater.White)
            {
                StateData[SeikoSkater.White].RunningTime = 0m;
                StateData[SeikoSkater.White].StartTime = 0m;
                RaiseStartPulseEvent(0m);
                _runningClock.Reset();
            }

            if (skater == SeikoSkater.Yellow)
            {
                // Yellow's offset is White's running time from the last clock tick. For example,
                // if White is at 12.5, Yellow starts at 12.5 and the start pulse reports 12.5.
                StateData[SeikoSkater.Yellow].StartTime = StateData[SeikoSkater.White].RunningTime;
                RaiseStartPulseEvent(StateData[SeikoSkater.Yellow].StartTime);
            }
        }

        private void RaiseStartPulseEvent(decimal time)
        {
            // Invoke on UI Thread: 9 = System.Windows.Threading.DispatcherPriority.Normal
            Application.Current?.Dispatcher?.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Normal,
                (Action)delegate
                {
                    // Start pulses carry empty raw data and competitor number 0.
                    this.StartPulse?.Invoke(this, new CompetitionClockPassageEventArgs(time, "", 0));
                });
        }

        private void ProcessSplitTime(SeikoSkater skater, string data)
        {
            data = data.Trim();
            if (string.IsNullOrEmpty(data)) return;

            // Unparseable text becomes 0 and is then dropped, so a split of exactly 0 is dropped
            // as well.
            var splitTime = ParseTime(data) ?? 0;
            if (splitTime == 0m) return;
            var raceData = StateData[skater];

            // If data is repeated, don't process
            if (raceData.SplitTime == splitTime) return;
            // Storing the value makes an identical follow-up skip. Changing the slot's Cnr resets
            // SplitTime to 0, so a new competitor may report the same value as the previous one.
            raceData.SplitTime = splitTime;

            // Cnr is 0 if no competitor number has arrived for this slot.
            RaisePassagePulseEvent(raceData.Cnr, splitTime);
            Logger.LogInformation($"SeikoDisplayBus: Process Split Time - {skater}, {splitTime}");
        }

        private void RaisePassagePulseEvent(int cnr, decimal time)
        {
            // Invoke on UI Thread: 9 = System.Windows.Threading.DispatcherPriority.Normal
            Application.Current?.Dispatcher?.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Normal,
                (Action)delegate
                {
                    this.Passing?.Invoke(this, new CompetitionClockPassageEventArgs(time, "", cnr));
                });
        }

        private bool IsValidMessage(string data)
        {
            return data != null && data.StartsWith("\u0002") && data.Length >= 3;
        }

        private decimal? ParseTime(string time)
        {
            // Split input by ':'
            var decomp = time.Split(':');

            // Try to convert respective amounts
            try
            {
                // Assume ss.0n
                if (decomp.Length == 1)
                    return decimal.Parse(decomp[0], CultureInfo.InvariantCulture);
                // Two parts are read as minutes and seconds. For example, "1:05.32" becomes 60 +
                // 5.32 = 65.32. Three or more parts fall through to null.
                if (decomp.Length == 2)
                    return decimal.Parse(decomp[0], CultureInfo.InvariantCulture) * 60 +
                           decimal.Parse(decomp[1], CultureInfo.InvariantCulture);
            }
            catch (FormatException e)
            {
                // After a format error the method returns null, and callers treat that as no time.
                Logger.LogWarning("Exception Parsing Time: " + e.Message);
            }

            return null;
        }

        private int ParseCnr(string data)
        {
            // The competitor number is the first three payload characters, trimmed. For example, "
            // 42xyz" gives 42; shorter or non-numeric input gives 0.
            if (data.Length < 3) return 0;
            var cnrString = data.Substring(0, 3).Trim();

            if (!int.TryParse(cnrString, out var cnr))
                return 0;

            return cnr;
        }

        /// <inheritdoc cref="ITimingDevice.Initialize"/>
        public override bool Initialize()
        {
            // The handler is detached before opening, so calling Initialize again does not
            // subscribe twice. It is reattached only after Port.Initialize succeeds. Exceptions
            // from Open are not caught here.
            Status = ClockStatus.Initializing;

            Port.DataReceived -= SerialPortOnDataReceived;
            Port.Open();

            try
            {
                Port.Initialize();
                Port.DataReceived += SerialPortOnDataReceived;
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

            // Both caught failure paths end here with Error status and no data handler attached.
            Status = ClockStatus.Error;
            return false;
        }

        public override JObject Serialize()
        {
            // Deserialize expects the nested Port object to contain PortType, PortName and
            // BaudRate.
            return new JObject(new JObject
            {
                new JProperty("Type", GetType().FullName),
                new JProperty("Port", Port.Serialize())
            });
        }

        public static SeikoDisplayBus Deserialize(JObject json, ILoggerFactory loggerFactory)
        {
            IPort port;
            // Only the serial port type name is accepted; any other value throws
            // ArgumentException.
            if ((string)json["Port"]["PortType"] == "FenraTor.Port.Concrete.IO.SerialPort")
                port = new SerialPort(
                    loggerFactory,
                    (string)json["Port"]["PortName"],
                    (int)json["Port"]["BaudRate"],
                    null);
            else
                throw new ArgumentException("Unable to deserialize port from settings");

            return new SeikoDisplayBus(loggerFactory, port);
        }

        /// <inheritdoc cref="ITimingDevice.DeepCopy"/>
        public override ITimingDevice DeepCopy()
        {
            // Copies go through settings JSON, so the copy gets its own port, running clock and
            // state; only the priority is carried over.
            var copy = Deserialize(Serialize(), _loggerFactory);
            // ClockId and IsRunTime are not copied, so the copy gets their defaults.
            copy.Priority = Priority;
            return copy;
        }

        /// <summary>
        /// RunningTimeUpdate event
        /// </summary>
        public override event EventHandler<RunningTimeUpdateEventArgs> RunningTimeUpdate;

        /// <summary>
        /// StartPulse event
        /// </summary>
        public override event EventHandler<PulseEventArgs> StartPulse;

        /// <summary>
        /// Passing event
        /// </summary>
        public override event EventHandler<CompetitionClockPassageEventArgs> Passing;

        /// <summary>
        /// Dispose of the device
        /// </summary>
        public override void Dispose()
        {
            // Unsubscribing first stops running-clock ticks from raising RunningTimeUpdate while
            // the port is being torn down.
            _runningClock.RunningTimeUpdate -= OnRunningTimeUpdate;
            Status = ClockStatus.Disposing;
            Port.DataReceived -= SerialPortOnDataReceived;
            Port.Dispose();
        }

        /// <inheritdoc cref="ITimingDevice.ToString"/>
        public override string ToString()
        {
            return $"Seiko DisplayBus: {Port}";
        }

        /// <summary>
        /// Per-slot race state: competitor number, start offset against the shared clock, running
        /// time and last reported split.
        /// </summary>
        private class SeikoRaceData
        {
            private int _cnr;

            public decimal RunningTime { get; set; }
            public decimal StartTime { get; set; }

            public int Cnr
            {
                get => _cnr;
                set
                {
                    // Reassigning the same number keeps the stored times, so repeated number
                    // messages do not clear the split used for deduplication.
                    if (_cnr == value) return;

                    _cnr = value;
                    // Reset local running time
                    StartTime = 0m;
                    RunningTime = 0m;
                    SplitTime = 0m;
                }
            }

            public decimal SplitTime { get; set; }
            
        }
        
        // ReSharper disable once UnusedMember.Local
        private enum SeikoSkater
        {
            /// <summary>
            /// These values serve only as dictionary keys and in log messages.
            /// </summary>
            White = 0,
            Red = 1,
            Yellow= 2,
            Blue = 3
        }
    }
}
