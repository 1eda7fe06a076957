/*
 * Connects to a timing server through the SDK on a background thread and turns its IO events and
 * passings into StartPulse and Passing events. The Loops list is used to match each event to a
 * configured loop. Initialize starts ProcessX2Messages, which connects, subscribes to live passing
 * and IO data, moves Initializing to Running and then pumps the SDK message queue until the status
 * changes. Callers and that thread share the status under _threadLock, and any change away from
 * Running ends the pump loop. Each start pulse also re-syncs a running clock, whose ticks are
 * forwarded as RunningTimeUpdate on the UI dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.Extensions.Logging;
using MylapsSDK.Containers;
using MylapsSDK.Objects;
using Newtonsoft.Json.Linq;
using FenraTor.Port.Abstract;
using FenraTor.Port.Concrete.IO.Exceptions;
using FenraTor.Port.Support;
using static MylapsSDK.MylapsSDKLibrary;
using SDK = MylapsSDK.Objects.SDK;
using System.Windows.Threading;
using System.Windows;

// ReSharper disable InconsistentlySynchronizedField

namespace FenraTor.Port.Concrete.Protocols.Transponder.Mylaps
{
    public class X2Server : TransponderBase, IRunningTimeTimingDevice
    {
        /// <summary>
        /// UTCTime values are divided by this to get the decimal time carried in events; for
        /// example 1500000 becomes 1.5.
        /// </summary>
        private static readonly decimal Divider = 1000000;
        /// <summary>
        /// Re-synced to each start pulse's UTC time; its updates are forwarded only while Running.
        /// </summary>
        private readonly SystemTimeRunningClock _runningClock;
        /// <summary>
        /// Guards status changes and the connect call, and is shared by the Status setter and the
        /// X2 thread.
        /// </summary>
        private readonly object _threadLock = new object();
        /// <summary>
        /// Volatile, so the X2 thread's loop sees changes made on other threads. Some paths write
        /// it directly and skip the setter's logging and PropertyChanged.
        /// </summary>
        private volatile ClockStatus _status;
        private Thread _x2Thread;
        /// <summary>
        /// Matched by Id string against SDK loop or terminal ids; IO events whose ids are not
        /// listed here are skipped.
        /// </summary>
        public List<TransponderLoop> Loops = new List<TransponderLoop>();

        public X2Server(ILoggerFactory loggerFactory, IPort port)
            : base(loggerFactory.CreateLogger<X2Server>(), port)
        {
            _runningClock = new SystemTimeRunningClock(100, ClockMode.DayTimeClock);
            _runningClock.RunningTimeUpdate += RunningClockOnRunningTimeUpdate;
        }

        public string HostName { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }

        public override string Name => ToString();

        public override ClockStatus Status
        {
            get => _status;
            set
            {
                // Equal values return early, so logging and PropertyChanged happen once per real
                // change.
                lock (_threadLock)
                {
                    if (_status == value)
                    {
                        return;
                    }

                    _status = value;
                    Logger.LogInformation($"{this}: {_status}");
                    RaisePropertyChanged("Status");
                }
            }
        }

        private void RunningClockOnRunningTimeUpdate(object sender, RunningClockUpdateEventArgs e)
        {
            if (Status != ClockStatus.Running)
            {
                return;
            }

            // BeginInvoke queues the update without waiting, so the clock's thread is not held up
            // by the UI; nothing is sent when there is no current application.
            Application.Current?.Dispatcher?.BeginInvoke(DispatcherPriority.Background, (Action)(() =>
            {
                RunningTimeUpdate?.Invoke(this, new RunningTimeUpdateEventArgs(Convert.ToDecimal(e.RawTime)));
            }));
        }

        #region TransponderBase

        public override void Dispose()
        {
            // Leaving Running makes the X2 thread exit its loop after its current wait of up to
            // one second, which disposes the SDK.
            Status = ClockStatus.Disposing;
            _runningClock.RunningTimeUpdate -= RunningClockOnRunningTimeUpdate;
        }

        public override bool Initialize()
        {
            // Only Running returns early. Connecting happens on the new thread, so true means the
            // thread started, not that a connection exists.
            if (Status == ClockStatus.Running)
            {
                return true;
            }

            Status = ClockStatus.Initializing;
            try
            {
                // A background thread does not keep the process alive on exit.
                _x2Thread = new Thread(ProcessX2Messages)
                {
                    IsBackground = true
                };
                _x2Thread.Start();
                return true;
            }
            catch (IOPortException exception)
            {
                Logger.LogError(exception, $"{this}: Error initializing port: {exception.Message}");
            }

            return false;
        }

        #endregion

        #region IPlugin

        public override JObject Serialize()
        {
            var jArray = new JArray();
            foreach (var loop in Loops)
            {
                jArray.Add(JToken.FromObject(loop));
            }

            // HostName, UserName and Password are written to the settings JSON as they are.
            return new JObject(new JObject(
                new JProperty("Type", GetType().FullName),
                new JProperty("HostName", HostName),
                new JProperty("UserName", UserName),
                new JProperty("Password", Password),
                new JProperty("Loops", new JArray(jArray))
            ));
        }

        public static X2Server Deserialize(JObject json, ILoggerFactory loggerFactory)
        {
            // No port is created; this device talks through the SDK using HostName, UserName and
            // Password.
            var server = new X2Server(loggerFactory, null)
            {
                HostName = (string)json["HostName"],
                UserName = (string)json["UserName"],
                Password = (string)json["Password"],
            };

            foreach (var child in (JArray)json["Loops"])
            {
                server.Loops.Add(child.ToObject<TransponderLoop>());
            }

            return server;
        }

        #endregion

        #region Deep Copy

        public override ITimingDevice DeepCopy()
        {
            // MemberwiseClone leaves the running clock, lock object, thread reference and event
            // handlers shared with the original; only Loops is rebuilt, so the copy's loops can be
            // edited independently.
            var copy = (X2Server)MemberwiseClone();
            copy.Status = ClockStatus.Created;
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
            copy.Loops = new List<TransponderLoop>(loops);

            return copy;
        }

        #endregion
        #region Events

        public event EventHandler<RunningTimeUpdateEventArgs> RunningTimeUpdate;

        public override event EventHandler<TransponderPassageEventArgs> Passing;

        public override event EventHandler<PulseEventArgs> StartPulse;

        #endregion

        #region X2

        private void NotifyConnectionStateHandlers(CONNECTIONSTATE connectionState, MTA subject)
        {
            switch (connectionState)
            {
                case CONNECTIONSTATE.MDP_CS_SERVER_CONNECT_BEGIN:
                    Logger.LogInformation("Trying to connect to the X2 Server");
                    break;
                case CONNECTIONSTATE.MDP_CS_SERVER_CONNECT_FAILED:
                    Logger.LogWarning("The connection to the X2 server failed to establish");
                    // A failed connect or login sets Error; if this happens before the thread sets
                    // Running, the pump loop never starts.
                    Status = ClockStatus.Error;
                    break;
                case CONNECTIONSTATE.MDP_CS_SERVER_CONNECTED:
                    Logger.LogInformation("Connection to X2 server established, trying to authenticate");
                    break;
                case CONNECTIONSTATE.MDP_CS_SERVER_LOGIN_FAILED:
                    Logger.LogWarning("Failed to authenticate against the X2 Server");
                    Status = ClockStatus.Error;
                    break;
                case CONNECTIONSTATE.MDP_CS_SERVER_LOGIN_SUCCEEDED:
                    Logger.LogInformation("Receiving streaming data from X2 Server");
                    break;
                case CONNECTIONSTATE.MDP_CS_SERVER_CONNECTIONLOSS:
                    Logger.LogInformation("Stopped streaming data from X2 Server");
                    break;
                case CONNECTIONSTATE.MDP_CS_SERVER_RECONNECT:
                    Logger.LogWarning("Trying to reconnect to the X2 Server");
                    break;
                case CONNECTIONSTATE.MDP_CS_SERVER_DISCONNECT:
                    Logger.LogWarning("User explicitly killed the Connection to X2");
                    break;
            }
        }

        private void NotifyConnectHandlers(bool isConnected, MTA subject)
        {
            if (!isConnected)
            {
                // Writes the field directly, so nothing is logged and no PropertyChanged is
                // raised, but leaving Running still ends the pump loop.
                _status = ClockStatus.Created;
            }
        }

        private void ProcessX2Messages(object connectionString)
        {
            // The SDK object is disposed when the loop ends, whatever status ended it.
            using (var sdk = SDK.CreateSDK("FenraTor"))
            {
                var mta = sdk.CreateMTA();
                mta.NotifyConnectHandlers += NotifyConnectHandlers;
                mta.NotifyConnectionStateHandlers += NotifyConnectionStateHandlers;

                // Prevent multiple simultaneous connections to the x2 server
                lock (_threadLock)
                {
                    mta.Connect(HostName, UserName, Password);
                }

                mta.SubscribeToObjectData(MTAOBJECTDATA.MTAOD_ALL_TRANSPONDERS);
                mta.SubscribeToObjectData(MTAOBJECTDATA.MTAOD_ALL_IO);
                mta.SubscribeToObjectData(MTAOBJECTDATA.MTAOD_ALL_DEVICES);

                var eventData = mta.CreateEventDataLive();
                eventData.PassingContainer.NotifyHandlers += OnPassingEvent;
                eventData.IOEventContainer.NotifyHandlers += OnAuxiliaryEvent;
                // Subscribe to IO events and passings
                eventData.SubscribeToEventData(MTAEVENTDATA.MTAED_IO, uint.MaxValue, false);
                eventData.SubscribeToEventData(MTAEVENTDATA.MTAED_PASSING, uint.MaxValue, false);
                // Set with no change notification and only while still Initializing; Status
                // readers will see Running, but bindings are not told.
                lock (_threadLock)
                {
                    if (_status == ClockStatus.Initializing)
                    {
                        _status = ClockStatus.Running;
                    }
                }
                // Runs only while Running; Dispose, a failed connect or a disconnect changes the
                // status and ends it.
                while (_status == ClockStatus.Running)
                {
                    // Let thread sleep for n seconds waiting for events to occur
                    sdk.ProcessMessageQueue(true, TimeSpan.FromSeconds(1));
                }
            }

            Logger.LogInformation("Exiting X2 Timing Thread");
        }

        private void OnAuxiliaryEvent(MDP_NOTIFY_TYPE notifyType, List<IOEvent> ioEvents, EventData eventData)
        {
            // Only live value and historic notifications are forwarded; other notify types are
            // ignored.
            if (notifyType != MDP_NOTIFY_TYPE.MDP_NT_DATAVALUE && notifyType != MDP_NOTIFY_TYPE.MDP_NT_HISTORIC)
            {
                return;
            }

            // Sorted by UTCTime so pulses within a batch are raised in time order.
            foreach (var auxEvent in ioEvents.OrderBy(x => x.UTCTime))
            {
                var decoder = eventData.MTA.DeviceContainer.Find(auxEvent.DeviceID);

                // The lookup tries the device's LoopID first and then the IO terminal id; if no
                // device is found, only the terminal id is used.
                var loop = Loops.FirstOrDefault(x => x.Id == decoder?.LoopID.ToString()) ??
                           Loops.FirstOrDefault(x => x.Id == auxEvent.IOTerminalID.ToString());
                if (loop == null)
                {
                    continue;
                }

                // The SDK channel is zero-based, and adding 1 gives the number compared to
                // StartChannel, so channel 0 matches "1". An empty StartChannel accepts every
                // channel.
                var channel = Convert.ToString(auxEvent.GetChannel() + 1);
                if (!string.IsNullOrEmpty(loop?.StartChannel) && loop.StartChannel != channel)
                {
                    continue;
                }

                // The clock is synced before the event is raised, so RunningTimeUpdate continues
                // from the pulse time.
                _runningClock.SyncTime(auxEvent.UTCTimeAsDateTime);
                // Example: UTCTime 1500000 with StartOffset 0.2 gives 1.5 + 0.2 = 1.7.
                var time = Convert.ToDecimal(auxEvent.UTCTime) / Divider + (loop?.StartOffset ?? 0);
                var data = new JObject(new JProperty("LoopId", decoder?.LoopID), new JProperty("UTCTime", auxEvent.UTCTime),
                    new JProperty("Channel", channel));
                // Raised on the SDK thread rather than through the dispatcher, so handlers must
                // marshal to the UI themselves.
                StartPulse?.Invoke(this, new TransponderPassageEventArgs(null, null, time, data.ToString(), null, null));
                Logger.LogDebug($"Received StartPulse(DecoderId: {auxEvent.DeviceID}, Time: {time}, Channel: {channel})");
            }
        }

        private void OnPassingEvent(MDP_NOTIFY_TYPE notifyType, List<Passing> passings, EventData eventData)
        {
            if (notifyType != MDP_NOTIFY_TYPE.MDP_NT_DATAVALUE && notifyType != MDP_NOTIFY_TYPE.MDP_NT_HISTORIC)
            {
                return;
            }

            foreach (var passing in passings.OrderBy(x => x.UTCTime))
            {
                // The chip label is null when the transponder is not found in the container.
                var chip = eventData.MTA.TransponderContainer.Find(passing.TransponderID)?.Label;
                var loop = Loops.FirstOrDefault(x => x.Id == passing.LoopID.ToString());
                // If the loop is not configured, the passing event gets a null loop.
                var time = Convert.ToDecimal(passing.UTCTime) / Divider;
                JObject data = new JObject(new JProperty("TransponderId", passing.TransponderID),
                    new JProperty("Code", chip), new JProperty("LoopId", passing.LoopID),
                    new JProperty("UTCTime", passing.UTCTime), new JProperty("Hits", passing.Hits),
                    new JProperty("Strength", passing.GetStrength()));
                // Strength and hits are cast to int; like start pulses, this is raised on the SDK
                // thread.
                Passing?.Invoke(this,
                    new TransponderPassageEventArgs(loop, chip, time, data.ToString(), (int)passing.GetStrength(), (int)passing.Hits));
                Logger.LogDebug($"Received Passing(TransponderId: {passing.TransponderID}, Code: {chip}, LoopId: {passing.LoopID}, Time: {time})");
            }
        }

        public override string ToString()
        {
            // Includes the host name and the number of configured loops; this string also serves
            // as Name and as the log prefix.
            return $"X2-Server: {HostName} | Loops: {Loops?.Count}";
        }

        #endregion
    }
}
