/*
 * Reads newline-terminated, pipe-separated transponder lines from a port and turns each one into a
 * passing or start-pulse event. It also keeps a stopwatch running clock in step with start pulses.
 * Initialize opens the port and subscribes PortOnDataReceived, which joins incoming chunks through
 * _buffer and parses each full line with the nested TransponderMessage. It then hands the message
 * to ProcessPassing or ProcessStartPulse, and both do their work synchronously on the WPF
 * dispatcher. Status gates the data and clock handlers, and Serialize and Deserialize round-trip
 * the port and Loops as JSON, a round trip that DeepCopy reuses to build its copy.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using FenraTor.Port.Abstract;
using FenraTor.Port.Concrete.IO;
using FenraTor.Port.Concrete.IO.EventArgs;
using FenraTor.Port.Concrete.IO.Exceptions;
using FenraTor.Port.Support;

namespace FenraTor.Port.Concrete.Protocols.Transponder.FenraTor
{
    public class FenraTorTransponderServer : TransponderBase, IRunningTimeTimingDevice
    {
        /// <summary>
        /// Kept so DeepCopy can pass it to Deserialize when it builds a fresh instance.
        /// </summary>
        private readonly ILoggerFactory _loggerFactory;
        /// <summary>
        /// Stopwatch-mode clock whose ticks are forwarded as RunningTimeUpdate and whose time is
        /// set by SyncTime on each matched start pulse.
        /// </summary>
        private readonly SystemTimeRunningClock _runningClock;
        /// <summary>
        /// Text after the last newline of the data received so far; it holds at most one incomplete
        /// line and is cleared by Initialize.
        /// </summary>
        private string _buffer = "";

        /// <summary>
        /// List of loops registered to transponder clock
        /// </summary>
        public List<TransponderLoop> Loops = new List<TransponderLoop>();

        public FenraTorTransponderServer(ILoggerFactory loggerFactory, IPort port) : base(
            loggerFactory.CreateLogger<FenraTorTransponderServer>(), port)
        {
            _loggerFactory = loggerFactory;
            _runningClock = new SystemTimeRunningClock(100, ClockMode.StopWatch);
            _runningClock.RunningTimeUpdate += RunningClockOnRunningTimeUpdate;
            // Client connects and disconnects change ClientCount; raising a change for Name makes
            // bound views re-read Name, which is built from ToString and so from the port's string
            // form.
            if (port is TcpServerPort)
            {
                ((TcpServerPort) port).PropertyChanged += (sender, args) =>
                {
                    if (args.PropertyName == nameof(TcpServerPort.ClientCount))
                    {
                        RaisePropertyChanged(nameof(Name));
                    }
                };
            }
        }

        private void RunningClockOnRunningTimeUpdate(object sender, RunningClockUpdateEventArgs e)
        {
            // Ticks are dropped unless Running, so after Dispose sets Disposing or a failed
            // Initialize sets Error, no further updates reach subscribers.
            if (Status != ClockStatus.Running)
            {
                return;
            }
            // BeginInvoke posts the event to the UI thread without waiting; if there is no current
            // Application or dispatcher, the tick is silently dropped.
            Application.Current?.Dispatcher?.BeginInvoke(DispatcherPriority.Send, (Action) (() =>
            {
                RunningTimeUpdate?.Invoke(this, new RunningTimeUpdateEventArgs(Convert.ToDecimal(e.RawTime)));
            }));
        }

        #region ITimingDevice

        public override void Dispose()
        {
            // Setting Disposing first makes both the data and clock handlers return early for any
            // callbacks still in flight.
            Status = ClockStatus.Disposing;
            _runningClock.RunningTimeUpdate -= RunningClockOnRunningTimeUpdate;
            Port.Dispose();
        }

        public override string Name => ToString();

        public override string ToString()
        {
            return $"FenraTor Transponder Server<{Port}>";
        }

        #endregion

        public override bool Initialize()
        {
            // Calling Initialize again while running is a no-op, so the port is not reopened.
            if (Status == ClockStatus.Running)
            {
                return true;
            }

            Status = ClockStatus.Initializing;
            _buffer = "";
            // Unsubscribing before the later += keeps PortOnDataReceived subscribed at most once,
            // even after repeated failed initializations.
            Port.DataReceived -= PortOnDataReceived;
            // Open sits outside the try, so any exception it throws reaches the caller and leaves
            // Status at Initializing.
            Port.Open();
            try
            {
                Port.Initialize();
                // The handler is attached only after Port.Initialize succeeds, so no data is
                // parsed while the port is still initializing.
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

            // Reached only after one of the two caught exceptions; any other exception type
            // propagates from Port.Initialize.
            Status = ClockStatus.Error;
            return false;
        }

        private void PortOnDataReceived(object sender, IODataReceivedEventArgs e)
        {
            // Error is accepted here so that new data can recover the device, as the next step
            // sets Running again.
            if ((Status != ClockStatus.Running && Status != ClockStatus.Error) || !Port.IsOpen)
            {
                return;
            }

            try
            {
                Status = ClockStatus.Running;
                // One chunk may hold several newline-separated lines; text after the last newline
                // is kept and joined to the next chunk. Lines without exactly 6 pipe fields are
                // skipped.
                string[] messages = (_buffer + e.Data).Split('\n');
                // If _buffer is "A" and the chunk is "B\nC\nD", the lines "AB" and "C" are handled
                // and "D" waits; a chunk ending in a newline leaves the buffer empty.
                _buffer = messages[^1];
                foreach (string messageLine in messages[..^1])
                {
                    string[] messageSplit = messageLine.Split('|');
                    if (messageSplit.Length != 6)
                    {
                        continue;
                    }

                    TransponderMessage message = new TransponderMessage(messageSplit);

                    // A line that fails to parse is logged and dropped, while the remaining lines
                    // in the chunk are still processed.
                    if (message.HasError)
                    {
                        Logger.LogError(message.Error);
                        continue;
                    }

                    // Only type "E" counts as auxiliary; every other type, "T" or not, is handled
                    // as a passing.
                    if (message.IsAuxMessage)
                    {
                        ProcessStartPulse(message);
                    }
                    else
                    {
                        ProcessPassing(message);
                    }
                }
            }
            catch (TimeoutException)
            {
                // Only the change from Running to Error is logged; Status is set to Error either
                // way.
                if (Status == ClockStatus.Running)
                {
                    Logger.LogWarning($"{this}: Timeout while reading data");
                }

                Status = ClockStatus.Error;
            }
        }

        private void ProcessPassing(TransponderMessage message)
        {
            // Invoke blocks the port callback until the handlers finish on the UI thread, so
            // passings are delivered in arrival order; with no dispatcher, nothing is raised.
            Application.Current?.Dispatcher?.Invoke(DispatcherPriority.Send, (Action) (() =>
            {
                // Loop ids are compared as strings; an unknown loop id still raises Passing, with
                // a null loop.
                TransponderLoop loop = Loops.FirstOrDefault(x => x.Id == message.Loop);
                // The (int) cast truncates the decoded strength, so 87.9 becomes 87.
                Passing?.Invoke(this,
                    new TransponderPassageEventArgs(loop, message.Transponder, message.Time, message.RawData(),
                        (int) message.Strength, message.Hits));
                Logger.LogDebug($"Received Passing(Code: {message.Transponder}, LoopId: {message.Loop}, Time: {message.Time})");
            }));
        }

        private void ProcessStartPulse(TransponderMessage message)
        {
            Application.Current?.Dispatcher?.Invoke(DispatcherPriority.Send, (Action) (() =>
                {
                    // A loop whose StartChannel is "-1" matches pulses on any channel;
                    // FirstOrDefault takes the first matching loop in list order.
                    TransponderLoop loop = Loops.FirstOrDefault(x => x.StartChannel == message.Channel.ToString() || x.StartChannel == "-1");
                    // Pulses on channels that no loop listens to are ignored and do not resync the
                    // running clock.
                    if (loop == null)
                    {
                        return;
                    }

                    // The clock is synced to the pulse time before StartPulse is raised, so
                    // handlers see the already synced clock.
                    _runningClock.SyncTime(message.Time);
                    // The pulse carries no loop or transponder; both of those arguments are null.
                    StartPulse?.Invoke(this,
                        new TransponderPassageEventArgs(null, null, message.Time, message.RawData()));
                    Logger.LogDebug($"Received StartPulse(Time: {message.Time}, Channel: {message.Channel})");
                }
            ));
        }

        public override JObject Serialize()
        {
            JArray jsonLoops = new JArray();
            foreach (TransponderLoop loop in Loops)
            {
                jsonLoops.Add(JToken.FromObject(loop));
            }

            // The shape read back by Deserialize: Type, Port as serialized by the port itself, and
            // Loops as an array of loop objects.
            JObject json = new JObject(new JObject(new object[]
            {
                new JProperty("Type", GetType().FullName),
                new JProperty("Port", Port.Serialize()),
                new JProperty("Loops", new JArray(jsonLoops)),
            }));
            return json;
        }

        public static FenraTorTransponderServer Deserialize(JObject json, ILoggerFactory loggerFactory)
        {
            IPort port = null;
            // Only a TcpServerPort can be rebuilt, and LocalPort is the one port setting read; any
            // other PortType throws ArgumentException.
            if ((string) json["Port"]["PortType"] == "FenraTor.Port.Concrete.IO.TcpServerPort")
            {
                port = new TcpServerPort(loggerFactory, (int) json["Port"]["LocalPort"]);
            }
            else
            {
                throw new ArgumentException("Unable to deserialize port from settings");
            }

            FenraTorTransponderServer clock = new FenraTorTransponderServer(loggerFactory, port);

            // Loops are added in JSON order, which is the order in which FirstOrDefault later
            // searches them.
            foreach (JToken jsonLoop in json["Loops"])
            {
                clock.Loops.Add(jsonLoop.ToObject<TransponderLoop>());
            }

            return clock;
        }

        public override ITimingDevice DeepCopy()
        {
            // The copy is built from the settings JSON, so it has its own port, running clock and
            // subscribers.
            FenraTorTransponderServer copiedClock = Deserialize(Serialize(), _loggerFactory);
            // Priority is not in the JSON, so it is copied by hand, and the copy's Status is set
            // to Created.
            copiedClock.Priority = Priority;
            copiedClock.Status = ClockStatus.Created;

            // Deep copy of loops
            var copiedLoops = copiedClock.Loops.Select(loop => new TransponderLoop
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
            // Only the nine listed properties are carried over; any other TransponderLoop state
            // gets its default.
            copiedClock.Loops = new List<TransponderLoop>(copiedLoops);

            return copiedClock;
        }

        public override event EventHandler<TransponderPassageEventArgs> Passing;

        public override event EventHandler<PulseEventArgs> StartPulse;

        public event EventHandler<RunningTimeUpdateEventArgs> RunningTimeUpdate;

        /// <summary>
        /// Parses one split line into typed fields; a parse failure does not throw but sets Error,
        /// which PortOnDataReceived checks before using the message.
        /// </summary>
        private class TransponderMessage
        {
            public string MessageType { get; }

            /// <summary>
            /// Type "E" lines are start pulses, and their third field is the channel.
            /// </summary>
            public bool IsAuxMessage => MessageType == "E";

            public decimal Time { get; }

            public string Transponder { get; }

            public string Loop { get; }

            public int Channel { get; }

            public int Hits { get; }

            public decimal Strength { get; }

            public string Error { get; }

            public bool HasError => !string.IsNullOrEmpty(Error);

            /// <summary>
            /// Expects type, time and then, for "T", transponder, loop, hits and strength. Fields
            /// that don't apply stay at their defaults: Channel is 0 for a "T" line, and
            /// Transponder and Loop are null for an "E" line.
            /// </summary>
            public TransponderMessage(string[] data)
            {
                try
                {
                    MessageType = data[0];
                    Time = DecodeTimeString(data[1]);
                    if (MessageType == "T")
                    {
                        Transponder = data[2];
                        Loop = data[3];
                        Hits = int.Parse(data[4]);
                        // Strength uses the invariant culture so that a '.' decimal point parses
                        // regardless of system locale; the int fields use the current culture.
                        Strength = decimal.Parse(data[5], CultureInfo.InvariantCulture);
                    }

                    if (MessageType == "E")
                    {
                        Channel = int.Parse(data[2]);
                    }
                }
                catch (Exception e) when (e is ArgumentNullException || e is ArgumentException ||
                                          e is FormatException ||
                                          e is OverflowException)
                {
                    // Fields already parsed stay set, but HasError makes the caller drop the whole
                    // message.
                    Error = "Could not decode field";
                }
                catch (IndexOutOfRangeException)
                {
                    // With the six fields the caller guarantees, this comes from a time with fewer
                    // than three colon-separated parts.
                    Error = "Index not set to a field";
                }
            }

            private decimal DecodeTimeString(string timeString)
            {
                // Converts "h:m:s" to total seconds: "01:02:03.5" gives 3600 + 120 + 3.5 = 3723.5,
                // and parts after the third are ignored.
                string[] timeValues = timeString.Split(':');
                int hours = int.Parse(timeValues[0]);
                int minutes = int.Parse(timeValues[1]);
                decimal seconds = decimal.Parse(timeValues[2], CultureInfo.InvariantCulture);

                return ((decimal) hours * 3600) + ((decimal) minutes * 60) + seconds;
            }

            public string RawData()
            {
                // Every field is written, including those that do not apply to the message type,
                // which appear with their defaults.
                return new JObject(new object[]
                {
                    new JProperty("MessageType", MessageType),
                    new JProperty("Channel", Channel),
                    new JProperty("Loop", Loop),
                    new JProperty("Time", Time),
                    new JProperty("Transponder", Transponder),
                    new JProperty("Hits", Hits),
                    new JProperty("Strength", Strength)
                }).ToString();
            }
        }
    }
}
