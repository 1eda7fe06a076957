/*
 * Reads a Lynx ResultTV text stream over a TCP port and turns it into clock events. Incoming
 * chunks are cut into frames between 0x01 and 0x04; 'T' frames carry the running time and 'R'
 * frames carry competitor results. The first running time received, or one lower than the
 * previous, is taken as a new start: a start pulse is raised, the internal stopwatch is synced and
 * the remembered competitor times are cleared. Result frames raise a passage only when a
 * competitor's time string changes, and events are raised through the WPF application dispatcher.
 */
using JetBrains.Annotations;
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
using System.Linq;
using System.Windows;
using System.Windows.Threading;

namespace FenraTor.Port.Concrete.Protocols.Competition.Lynx
{
    [PublicAPI]
    public class ResultTv : CompetitionClockBase
    {
        public override event EventHandler<RunningTimeUpdateEventArgs>? RunningTimeUpdate;
        public override event EventHandler<PulseEventArgs>? StartPulse;
        public override event EventHandler<CompetitionClockPassageEventArgs>? Passing;
        /// <summary>
        /// Stopwatch synced from received running times; its ticks are re-raised as
        /// RunningTimeUpdate.
        /// </summary>
        private readonly SystemTimeRunningClock _runningClock;
        /// <summary>
        /// Last accepted running time as returned by ParseTime; zero means none has been received
        /// yet, so the next valid time counts as a start.
        /// </summary>
        private decimal _lastReceivedTime;
        /// <summary>
        /// Incomplete frame text kept from the previous chunk, starting at its 0x01; Initialize
        /// resets it.
        /// </summary>
        private string _buffer = "";
        /// <summary>
        /// Both accessors take _lock around the field access; the dictionary maps a competitor
        /// number to the last time string passed on for that competitor.
        /// </summary>
        private Dictionary<int, string> CompetitorTimes
        {
            get
            {
                lock (_lock)
                {
                    return _competitorTimes;
                }
            }
        }

        private readonly Dictionary<int, string> _competitorTimes = new();

        private decimal LastReceivedTime
        {
            get
            {
                lock (_lock)
                {
                    return _lastReceivedTime;
                }
            }
            set
            {
                lock (_lock)
                {
                    _lastReceivedTime = value;
                }
            }
        }

        private readonly object _lock = new();

        /// <summary>
        /// Only a TcpClientPort is accepted; any other port type throws NotImplementedException.
        /// </summary>
        public ResultTv(ILoggerFactory loggerFactory, IPort port) : base(
            loggerFactory.CreateLogger<ResultTv>(),
            port
        )
        {
            _runningClock = new SystemTimeRunningClock(100, ClockMode.StopWatch);
            _runningClock.RunningTimeUpdate += OnRunningTimeUpdate;
            Status = ClockStatus.Created;

            switch (port)
            {
                case TcpClientPort:
                    break;
                default:
                    throw new NotImplementedException("ResultTV only works on TCP Port");
            }
        }

        /// <summary>
        /// Detaches the data handler before opening so repeated calls never subscribe twice, and
        /// reattaches it only after Port.Initialize succeeds. A timeout or port error is logged,
        /// sets the status to Error and returns false.
        /// </summary>
        public override bool Initialize()
        {
            Status = ClockStatus.Initializing;
            _buffer = "";

            Port.DataReceived -= OnDataReceived;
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
                Logger.LogWarning($"{this}: Timeout while initializing clock");
            }
            catch (IOPortException exception)
            {
                Logger.LogError(exception, $"{this}: Error initializing port: {exception.Message}");
            }

            Status = ClockStatus.Error;
            return false;
        }

        private void OnDataReceived(object? sender, IODataReceivedEventArgs e)
        {
            // Error is accepted as well as Running so that the next complete frame can set the
            // status back to Running.
            if ((Status != ClockStatus.Running && Status != ClockStatus.Error) || !Port.IsOpen)
            {
                return;
            }

            try
            {
                // Leftover text from the last chunk is prepended so a frame split across two
                // chunks is rebuilt.
                var data = _buffer + e.Data;
                _buffer = "";
                // A chunk can hold several frames, each ending at 0x04; text after the last 0x04
                // is kept and joined to the next chunk.
                while (data.IndexOf('\u0004') >= 0)
                {
                    var stopIndex = data.IndexOf('\u0004');
                    var startIndex = data.IndexOf('\u0001');
                    var message = String.Empty;
                    // A 0x04 with no preceding 0x01 yields an empty message, which is skipped.
                    if (startIndex >= 0 && startIndex < stopIndex)
                    {
                        // The message keeps both delimiters, so message[1] is the frame type; e.g.
                        // 0x01 'T 1:05.3' 0x04 gives 'T'.
                        message = data.Substring(startIndex, stopIndex - startIndex + 1);
                    }
                    
                    // Everything up to and including this 0x04 is dropped, so the loop ends once
                    // no terminator remains.
                    data = data.Remove(0, stopIndex + 1);

                    Status = ClockStatus.Running;
                    // A frame shorter than three characters is skipped.
                    if (message.Length < 3)
                    {
                        continue;
                    }
                    
                    // Frame types other than 'R' and 'T' are ignored.
                    switch (message[1])
                    {
                        case 'R':
                            DecodeStopTime(message);
                            break;
                        case 'T':
                            DecodeRunningTime(message);
                            break;
                    }
                }

                // Leftover text is kept only from its first 0x01; e.g. 'xx' 0x01 'T 1:0' keeps
                // 0x01 'T 1:0', while leftover with no 0x01 is discarded.
                _buffer = data.IndexOf('\u0001') >= 0 ? data.Substring(data.IndexOf('\u0001')) : "";
            }
            catch (TimeoutException)
            {
                // The timeout is logged only while the clock is Running, and is always rethrown.
                if (Status == ClockStatus.Running)
                {
                    Logger.LogWarning($"{this}: Timeout while reading data");
                }

                throw;
            }
        }

        private void OnRunningTimeUpdate(object? sender, RunningClockUpdateEventArgs e)
        {
            // Marshals the stopwatch tick onto the WPF dispatcher; with no current Application the
            // update is not raised.
            Application.Current?.Dispatcher.BeginInvoke(DispatcherPriority.Normal, () =>
            {
                RunningTimeUpdate?.Invoke(
                    this,
                    new RunningTimeUpdateEventArgs(Convert.ToDecimal(e.RawTime))
                );
            });
        }

        private void DecodeStopTime(string data)
        {
            // eg. {STX} R   LE   1  1   1   1   4  35.77 M    0.935         35.748{CAN}{CR}{LF}
            // The gun fires on every lap passage after the first lap, with time values that follow the
            // naming convention of the lay-out of the displays.  These values can be:
            //              ST: intermediate time, measured from the start of the race
            //              RT: running time, corrected by the handicap. This is the time measured from the
            //                  start of the race for this particular competitor. This time is also shown on
            //                  the time display.
            //              LT: lap time, corrected by the handicap.
            //              SF: difference from best competitor (shows the time difference with best competitor,
            //                  or with reference from past)
            //              DF: difference with reference time
            
            const int skipSize = 8;
            const int sizeItem = 15;
            const int indexCnr = 3;
            const int indexType = 1;
            const int indexLapCount = 10;
            const int indexTime = 8;
            // The frame is split at 0x05; the first eight fields are skipped and the rest are read
            // as 15-field records, with type at offset 1, competitor number at 3, time at 8 and
            // lap count at 10. E.g. 40 fields give records at 8 and 23, and the two trailing
            // fields are not read.
            var data7DataPoints = data.Split('\u0005');
            for (var i = skipSize; i + sizeItem <= data7DataPoints.Length; i += sizeItem)
            {
                try
                {
                    // Records typed SCR are skipped.
                    if (data7DataPoints[i + indexType] == "SCR")
                    {
                        continue;
                    }

                    var cnr = int.Parse(data7DataPoints[i + indexCnr]);
                    var timeString = data7DataPoints[i + indexTime];
                    var lapCount = int.Parse(data7DataPoints[i + indexLapCount]);

                    // A passage is raised only for a new competitor or a changed time string, so
                    // resent results do not repeat the event.
                    if (!CompetitorTimes.TryGetValue(cnr, out var time) || timeString != time)
                    {
                        CompetitorTimes[cnr] = timeString;
                        RaisePassagePulseEvent(cnr, lapCount, timeString, data);
                    }
                }
                catch (Exception)
                {
                    Logger.LogError("Could not decode Lynx Message: " + data);
                }
            }
        }

        private void RaisePassagePulseEvent(int cnr, int lap, string timeString, string data)
        {
            // An unparsable time string drops the passage, although the string is already stored
            // in CompetitorTimes.
            var time = ParseTime(timeString);
            if (!time.HasValue)
            {
                return;
            }

            Application.Current?.Dispatcher.BeginInvoke(DispatcherPriority.Normal, () =>
            {
                Passing?.Invoke(this, new CompetitionClockPassageEventArgs(time.Value, "", cnr, lap, true));
                Logger.LogDebug($"Received Pulse(CNR: {cnr}, Time: {time})");
            });
        }

        private void DecodeRunningTime(string data)
        {
            // Keeps only digits, '.' and ':', so the frame markers and the 'T' type letter vanish;
            // e.g. 0x01 'T 1:05.3' 0x04 becomes '1:05.3', which parses to 65.3.
            var strippedData = new string(data.Where(x => Char.IsDigit(x) || x == '.' || x == ':').ToArray());
            var time = ParseTime(strippedData);

            // Zero and unparsable times are ignored and leave LastReceivedTime unchanged.
            if (time == 0 || !time.HasValue)
            {
                return;
            }

            // A time lower than the last one, e.g. 3.2 after 120.5, or the first time received is
            // treated as a new start.
            if (time < LastReceivedTime || LastReceivedTime == 0)
            {
                Application.Current?.Dispatcher.BeginInvoke(DispatcherPriority.Normal, () =>
                {
                    StartPulse?.Invoke(this, new CompetitionClockPassageEventArgs(0, data, 0));
                    Logger.LogDebug($"Received StartPulse(Time: {time})");
                });

                // The stopwatch continues from the received time, and clearing competitor times
                // lets the next results raise passages again.
                _runningClock.SyncTime(time.Value);
                CompetitorTimes.Clear();
            }

            LastReceivedTime = time.Value;
        }

        private static decimal? ParseTime(string time)
        {
            // Accepts 'n' or 'a:b', computing a*60+b with the invariant culture; e.g. '1:05.3'
            // gives 65.3 and '35.77' gives 35.77. Three or more parts, or a FormatException, give
            // null.
            var splitTimeString = time.Split(':');
            try
            {
                return splitTimeString.Length switch
                {
                    1 => decimal.Parse(splitTimeString[0], CultureInfo.InvariantCulture),
                    2 => (decimal.Parse(splitTimeString[0], CultureInfo.InvariantCulture) * 60) + decimal.Parse(splitTimeString[1], CultureInfo.InvariantCulture),
                    _ => null,
                };
            }
            catch (FormatException)
            {
                return null;
            }
        }

        /// <summary>
        /// Writes the type name and the port settings, which Deserialize reads back.
        /// </summary>
        public override JObject Serialize() => new(new JObject(
            new JProperty("Type", GetType().FullName),
            new JProperty("Port", Port.Serialize())
        ));

        /// <summary>
        /// Rebuilds a TcpClientPort from the Port object's RemotePort, RemoteAddress and Encoder
        /// name; any other PortType throws ArgumentException.
        /// </summary>
        public static ResultTv Deserialize(JObject json, ILoggerFactory loggerFactory)
        {
            IPort port;
            if ((string)json["Port"]["PortType"] == typeof(TcpClientPort).FullName)
            {
                port = new TcpClientPort(
                    loggerFactory,
                    (int)json["Port"]["RemotePort"],
                    (string)json["Port"]["RemoteAddress"],
                    System.Text.Encoding.GetEncoding((string)json["Port"]["Encoder"])
                );
            }
            else
            {
                throw new ArgumentException("Unable to deserialize port from settings");
            }

            return new ResultTv(loggerFactory, port);
        }

        public override ITimingDevice DeepCopy()
        {
            // MemberwiseClone copies field references, so the copy shares port, stopwatch, lock
            // and dictionary with the original.
            return (ResultTv)MemberwiseClone();
        }

        public override void Dispose()
        {
            // Detaches from the stopwatch and the port before disposing the port; the Disposing
            // status makes OnDataReceived ignore any late data.
            _runningClock.RunningTimeUpdate -= OnRunningTimeUpdate;
            Status = ClockStatus.Disposing;
            Port.DataReceived -= OnDataReceived;
            Port.Dispose();
        }

        public override string ToString()
        {
            return $"Result TV Port: {Port}";
        }
    }
}
