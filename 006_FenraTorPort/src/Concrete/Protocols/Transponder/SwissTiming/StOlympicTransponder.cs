/*
 * Turns SwissTiming messages handed over by the StTcpOlympic base into transponder events. Passing
 * messages become Passing, or StartPulse when the bib is "999", and pulse messages become
 * StartPulse. Loops decides which channels are accepted, and start pulses resync the base's
 * RunningClock before their event is posted to the WPF dispatcher. Serialize and Deserialize store
 * a TCP client port and the loops as JSON, while DeepCopy clones the instance and rebuilds only
 * its loops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using FenraTor.Port.Abstract;
using FenraTor.Port.Concrete.IO;
using FenraTor.Port.Concrete.Protocols.Competition.SwissTiming;
using FenraTor.Port.Support;

namespace FenraTor.Port.Concrete.Protocols.Transponder.SwissTiming
{
    public class StOlympicTransponder : StTcpOlympic, ITransponderClock
    {
        /// <summary>
        /// The array holds the message types handled below. The filter below
        /// therefore passes only passing and pulse messages.
        /// </summary>
        private readonly StTcpMessageType[] _validMessages = { StTcpMessageType.TransponderPassing, StTcpMessageType.Pulse };

        /// <summary>
        /// List of loops registered to transponder clock
        /// </summary>
        public List<TransponderLoop> Loops = new List<TransponderLoop>();

        /// <summary>
        /// Status starts at Created and Priority is fixed at 3 here.
        /// </summary>
        public StOlympicTransponder(ILoggerFactory loggerFactory, IPort port) : base(loggerFactory, port)
        {
            Status = ClockStatus.Created;
            // Set higher priority for Transponder clock
            Priority = 3;
        }

        /// <summary>
        /// The loop lookup and clock sync run on the calling thread; only the raising of events is
        /// moved to the UI thread.
        /// </summary>
        protected override void HandleStMessage(StTcpMessage message)
        {
            if (!_validMessages.Contains(message.Type))
            {
                return;
            }

            switch (message.Type)
            {
                case StTcpMessageType.TransponderPassing:
                    // Passings are matched on loop Id against the message channel; unmatched ones
                    // are logged as warnings and dropped, while unmatched pulses below log only at
                    // debug level.
                    TransponderLoop loop = Loops.FirstOrDefault(x => x.Id == message.Channel);
                    if (loop == null)
                    {
                        Logger.LogWarning($"{this}: Could not match channel to loop: '{message.Channel}'");
                        break;
                    }

                    // Bib "999" marks a start given through a passing: the clock is synced and
                    // StartPulse is raised with the loop and that bib instead of Passing.
                    if (message.Bib == "999")
                    {
                        RunningClock.SyncTime(message.TimeStamp);
                        // BeginInvoke queues the event without waiting, so the port thread does
                        // not block on handlers; with no Application or dispatcher, the event is
                        // dropped.
                        Application.Current?.Dispatcher?.BeginInvoke(DispatcherPriority.Send,
                            (Action)(() =>
                            {
                                StartPulse?.Invoke(this,
                                    new TransponderPassageEventArgs(loop, message.Bib, message.TimeStamp, message.RawData));
                            }));
                    }
                    else
                    {
                        Application.Current?.Dispatcher?.BeginInvoke(DispatcherPriority.Send,
                            (Action)(() =>
                            {
                                Passing?.Invoke(this,
                                    new TransponderPassageEventArgs(loop, message.Bib, message.TimeStamp, message.RawData));
                            }));
                    }

                    break;
                case StTcpMessageType.Pulse:
                    // Pulses match a loop's StartChannel exactly against the channel, with no "-1"
                    // wildcard.
                    TransponderLoop startLoop = Loops.FirstOrDefault(x => x.StartChannel == message.Channel);
                    if (startLoop == null)
                    {
                        Logger.LogDebug($"{this}: Could not match channel to loop: '{message.Channel}'");
                        break;
                    }

                    // The sync happens before the event is queued, so the clock is already synced
                    // when handlers run.
                    RunningClock.SyncTime(message.TimeStamp);
                    Application.Current?.Dispatcher?.BeginInvoke(DispatcherPriority.Send, (Action)(() =>
                    {
                        // An empty string, not null, stands for the transponder in a pulse.
                        StartPulse?.Invoke(this, new TransponderPassageEventArgs(startLoop, "", message.TimeStamp, message.RawData));
                    }));

                    break;
            }
        }

        public event EventHandler<TransponderPassageEventArgs> Passing;

        public event EventHandler<PulseEventArgs> StartPulse;

        public override TimingDeviceType DeviceType => TimingDeviceType.Transponder;

        public override JObject Serialize()
        {
            JArray jsonLoops = new JArray();
            foreach (TransponderLoop loop in Loops)
            {
                jsonLoops.Add(JToken.FromObject(loop));
            }

            // Same shape that Deserialize reads back: Type, Port and Loops.
            JObject json = new JObject(new JObject(new object[]
            {
                new JProperty("Type", GetType().FullName),
                new JProperty("Port", Port.Serialize()),
                new JProperty("Loops", new JArray(jsonLoops)),
            }));
            return json;
        }

        public static StOlympicTransponder Deserialize(JObject json, ILoggerFactory loggerFactory)
        {
            IPort port = null;
            // Only a TcpClientPort is supported, rebuilt from RemotePort and RemoteAddress; other
            // port types throw ArgumentException.
            if ((string) json["Port"]["PortType"] == "FenraTor.Port.Concrete.IO.TcpClientPort")
            {
                port = new TcpClientPort(loggerFactory, (int) json["Port"]["RemotePort"],
                    (string) json["Port"]["RemoteAddress"]);
            }
            else
            {
                throw new ArgumentException("Unable to deserialize port from settings");
            }

            StOlympicTransponder clock = new StOlympicTransponder(loggerFactory, port);

            foreach (JToken jsonLoop in json["Loops"])
            {
                clock.Loops.Add(jsonLoop.ToObject<TransponderLoop>());
            }

            return clock;
        }

        public override ITimingDevice DeepCopy()
        {
            // MemberwiseClone is shallow: every field, including those of the base classes, the
            // current event handler lists and _validMessages, refers to the same objects as the
            // original; only Status and Loops are replaced below.
            StOlympicTransponder copiedClock = (StOlympicTransponder) MemberwiseClone();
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
            // Each loop is rebuilt from the nine listed properties, so editing the copy's loops
            // leaves the original's untouched.
            copiedClock.Loops = new List<TransponderLoop>(copiedLoops);

            return copiedClock;
        }

        public override string ToString()
        {
            // This string prefixes the log messages here that include {this}.
            return $"ST-Transponder<{Port}>";
        }
    }
}
