/*
 * Turns SCG messages received on a port into start, running-time and passage events for a
 * competition clock. Each payload is routed by its first character: 'R' running-time messages
 * drive a per-race state machine keyed by competition id and start number, and 'P' passage
 * messages are matched to a race through the competitor-to-race map that running-time messages
 * fill. A race's first Running after a Start syncs the internal stopwatch, enables forwarding of
 * its ticks and raises a start pulse; Finish or a new Start during a run stops the forwarding.
 * Accepted passages are deduplicated, must advance the lap and resync the stopwatch.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using FenraTor.Port.Abstract;
using FenraTor.Port.Concrete.IO;
using FenraTor.Port.Concrete.IO.EventArgs;
using FenraTor.Port.Concrete.IO.Exceptions;
using FenraTor.Port.Concrete.Protocols.Scg;
using FenraTor.Port.Support;
using System;
using System.Collections.Generic;
using System.Windows;

namespace FenraTor.Port.Concrete.Protocols.Competition.Scg
{
    public sealed class FenraTorCompetitionClock : CompetitionClockBase
    {
        private readonly ILoggerFactory _loggerFactory;
        private bool _disposed;
        /// <summary>
        /// Gates whether stopwatch ticks are re-raised as RunningTimeUpdate; volatile because it is
        /// written while handling data and read in the stopwatch callback.
        /// </summary>
        private volatile bool _forwardRunningTime;
        private readonly SystemTimeRunningClock _runningClock = new(100, ClockMode.StopWatch);
        /// <summary>
        /// One state per race, created on the first running-time message for that race and never
        /// removed.
        /// </summary>
        private readonly Dictionary<RaceKey, ReceiverState> _states = new();
        /// <summary>
        /// Maps a competitor number to the race that last listed them as active; a later race
        /// listing the same competitor overwrites the entry.
        /// </summary>
        private readonly Dictionary<int, RaceKey> _competitorRaces = new();

        /// <summary>
        /// The data handler is attached here rather than in Initialize, so repeated Initialize
        /// calls never add it twice.
        /// </summary>
        public FenraTorCompetitionClock(ILoggerFactory loggerFactory, IPort port) : base(
            loggerFactory.CreateLogger<FenraTorCompetitionClock>(),
            port
        )
        {
            _loggerFactory = loggerFactory;
            _runningClock.RunningTimeUpdate += OnRunningClockUpdate;
            Port.DataReceived += OnDataReceived;
        }

        public override event EventHandler<RunningTimeUpdateEventArgs>? RunningTimeUpdate;
        public override event EventHandler<PulseEventArgs>? StartPulse;
        public override event EventHandler<CompetitionClockPassageEventArgs>? Passing;

        public override bool Initialize()
        {
            // An already running clock is left as is and reports success.
            if (Status == ClockStatus.Running)
            {
                return true;
            }

            Status = ClockStatus.Initializing;
            // Any exception from opening or initializing the port sets Error and returns false.
            try
            {
                Port.Open();
                Port.Initialize();
                Status = ClockStatus.Running;
                Logger.LogInformation("{Clock}: Initialization successful. Port={Port}", this, Port);
                return true;
            }
            catch (Exception exception)
            {
                Status = ClockStatus.Error;
                Logger.LogError(exception, "{Clock}: Error initializing port {Port}", this, Port);
                return false;
            }
        }

        public override JObject Serialize()
        {
            return new JObject(new JObject(
                new JProperty("Type", GetType().FullName),
                new JProperty("Port", Port.Serialize())));
        }

        /// <summary>
        /// Requires PortType to be the UdpClientPort type name and reads LocalPort, RemoteAddress
        /// and RemotePort; any other port type throws ArgumentException.
        /// </summary>
        public static FenraTorCompetitionClock Deserialize(
            JObject json,
            ILoggerFactory loggerFactory)
        {
            var portJson = json["Port"];
            if ((string?)portJson?["PortType"] != typeof(UdpClientPort).FullName)
            {
                throw new ArgumentException("Unable to deserialize port from settings");
            }

            var port = new UdpClientPort(
                loggerFactory,
                (int)portJson["LocalPort"]!,
                (string)portJson["RemoteAddress"]!,
                (int)portJson["RemotePort"]!);

            return new FenraTorCompetitionClock(loggerFactory, port);
        }

        public override ITimingDevice DeepCopy()
        {
            // The copy is a new instance with its own port and empty race state, built from the
            // serialized settings.
            return Deserialize(Serialize(), _loggerFactory);
        }

        public override void Dispose()
        {
            // A second call returns at once.
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            // Forwarding is switched off first so stopwatch ticks arriving during teardown are not
            // re-raised.
            _forwardRunningTime = false;
            Status = ClockStatus.Disposing;
            Port.DataReceived -= OnDataReceived;
            _runningClock.RunningTimeUpdate -= OnRunningClockUpdate;
            _runningClock.Dispose();
            Port.Dispose();
        }

        public override string ToString()
        {
            return $"FenraTor competition clock / Port: {Port}";
        }

        private void OnDataReceived(object? sender, IODataReceivedEventArgs e)
        {
            // Null or empty payloads are dropped before the first character is read.
            if (string.IsNullOrEmpty(e.Data))
            {
                return;
            }

            try
            {
                // Payloads starting with any other character are ignored.
                switch (e.Data[0])
                {
                    case 'R':
                        var runningTime = RunningTimeMessage.CreateMessage(e.Data);
                        if (runningTime == null)
                        {
                            LogMalformedPayload(e.Data);
                            return;
                        }

                        ProcessRunningTime(runningTime);
                        break;
                    case 'P':
                        var passage = PassageMessage.CreateMessage(e.Data);
                        if (passage == null)
                        {
                            LogMalformedPayload(e.Data);
                            return;
                        }

                        ProcessPassage(passage);
                        break;
                }
            }
            catch (Exception exception)
            {
                // Any exception while parsing or processing, including the
                // ArgumentOutOfRangeException for an unknown status, is logged as a malformed
                // payload and not rethrown.
                Logger.LogWarning(
                    exception,
                    "{Clock}: Ignoring malformed SCG payload. Raw={Payload}",
                    this,
                    e.Data);
            }
        }

        private void ProcessRunningTime(RunningTimeMessage message)
        {
            var key = new RaceKey(message.CompetitionId, message.StartNumber);
            var state = GetOrCreateState(key);
            // Competitors are mapped to this race before the status is checked, so even a message
            // ignored below updates the map.
            MapCompetitors(message.ActiveCompetitors, key);

            // E.g. Start, Running, Running, Finish: Start resets the state, the first Running
            // raises the start pulse, the second is ignored because the status is no longer Start,
            // and Finish stops forwarding. A new race's status starts as null, so a Running that
            // arrives before any Start is ignored.
            switch (message.Status)
            {
                case ScgRunningTimeStatus.Start:
                    // A repeated Start leaves the existing state untouched.
                    if (state.Status != ScgRunningTimeStatus.Start)
                    {
                        if (state.Status == ScgRunningTimeStatus.Running)
                        {
                            // The logical start may arrive while the clock is already running.
                            // Stop only clock forwarding for the old run.
                            _forwardRunningTime = false;
                        }

                        state.ResetForStart();
                        state.Status = ScgRunningTimeStatus.Start;
                    }

                    break;

                case ScgRunningTimeStatus.Running:
                    if (state.Status != ScgRunningTimeStatus.Start)
                    {
                        return;
                    }

                    state.Status = ScgRunningTimeStatus.Running;
                    if (state.StartRaised)
                    {
                        return;
                    }

                    state.StartRaised = true;
                    // The clock follows the first Running message of a race.
                    _runningClock.SyncTime(message.Time);
                    _forwardRunningTime = true;
                    Dispatch(() =>
                    {
                        StartPulse?.Invoke(
                            this,
                            new CompetitionClockPassageEventArgs(message.Time, message.ToDataString(), 0));
                    });
                    break;

                case ScgRunningTimeStatus.Finish:
                    // A repeated Finish is ignored.
                    if (state.Status == ScgRunningTimeStatus.Finish)
                    {
                        return;
                    }

                    state.Status = ScgRunningTimeStatus.Finish;
                    _forwardRunningTime = false;
                    break;

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        private void ProcessPassage(PassageMessage message)
        {
            // A passage is used only if its competitor is mapped to a race with the same
            // competition id and that race has state.
            if (!_competitorRaces.TryGetValue(message.Cnr, out var key) ||
                key.CompetitionId != message.CompetitionId ||
                !_states.TryGetValue(key, out var state))
            {
                return;
            }

            var passageKey = new PassageKey(
                message.CompetitionId,
                message.Cnr,
                message.Lap,
                message.Time);
            // An exact repeat (same competition, competitor, lap and time) is dropped.
            if (state.Passages.Contains(passageKey))
            {
                return;
            }

            // The lap must be higher than the last accepted lap for this competitor; e.g. after
            // lap 3, a lap 3 with another time or a lap 2 is dropped, while lap 4 is accepted.
            if (state.LastLaps.TryGetValue(message.Cnr, out var lastLap) &&
                message.Lap <= lastLap)
            {
                return;
            }

            state.Passages.Add(passageKey);
            state.LastLaps[message.Cnr] = message.Lap;
            // Keep the running clock synchronized from any applicable passage for this race.
            _runningClock.SyncTime(message.Time);
            // The race status is not consulted, so passages are raised before Start or after
            // Finish as well.
            Dispatch(() =>
            {
                Passing?.Invoke(
                    this,
                    new ScgCompetitionClockPassageEventArgs(message));
            });
        }

        /// <summary>
        /// Returns the race state, adding a new one with null status the first time a race is seen.
        /// </summary>
        private ReceiverState GetOrCreateState(RaceKey key)
        {
            if (_states.TryGetValue(key, out var state))
            {
                return state;
            }

            state = new ReceiverState();
            _states.Add(key, state);
            return state;
        }

        private void MapCompetitors(
            IEnumerable<int>? competitors,
            RaceKey key)
        {
            // A message without a competitor list leaves the map unchanged.
            if (competitors == null)
            {
                return;
            }

            foreach (var competitor in competitors)
            {
                _competitorRaces[competitor] = key;
            }
        }

        private void OnRunningClockUpdate(
            object? sender,
            RunningClockUpdateEventArgs e)
        {
            // Ticks are dropped unless a first Running message has enabled forwarding and no
            // Finish, new Start or Dispose has disabled it since.
            if (!_forwardRunningTime)
            {
                return;
            }

            Dispatch(() =>
            {
                RunningTimeUpdate?.Invoke(
                    this,
                    new RunningTimeUpdateEventArgs(Convert.ToDecimal(e.RawTime)));
            });
        }

        private void Dispatch(Action action)
        {
            // Every event raised by this clock goes through this helper and is posted with
            // UiDispatch.
            UiDispatch.Post(action);
        }

        private void LogMalformedPayload(string payload)
        {
            Logger.LogWarning(
                "{Clock}: Ignoring malformed SCG payload. Raw={Payload}",
                this,
                payload);
        }

        /// <summary>
        /// Identifies a race by competition id and start number; both take part in equality and
        /// hashing, although only CompetitionId is readable outside.
        /// </summary>
        private readonly struct RaceKey : IEquatable<RaceKey>
        {
            public RaceKey(int competitionId, int startNumber)
            {
                CompetitionId = competitionId;
                StartNumber = startNumber;
            }

            public int CompetitionId { get; }
            private int StartNumber { get; }

            public bool Equals(RaceKey other)
            {
                return CompetitionId == other.CompetitionId &&
                       StartNumber == other.StartNumber;
            }

            public override bool Equals(object? obj)
            {
                return obj is RaceKey key && Equals(key);
            }

            public override int GetHashCode()
            {
                return HashCode.Combine(CompetitionId, StartNumber);
            }
        }

        /// <summary>
        /// Identifies one passage by competition, competitor, lap and time, so only exact repeats
        /// compare equal.
        /// </summary>
        private readonly struct PassageKey : IEquatable<PassageKey>
        {
            private readonly int _competitionId;
            private readonly int _cnr;
            private readonly decimal _lap;
            private readonly decimal _time;

            public PassageKey(int competitionId, int cnr, decimal lap, decimal time)
            {
                _competitionId = competitionId;
                _cnr = cnr;
                _lap = lap;
                _time = time;
            }

            public bool Equals(PassageKey other)
            {
                return _competitionId == other._competitionId &&
                       _cnr == other._cnr &&
                       _lap == other._lap &&
                       _time == other._time;
            }

            public override bool Equals(object? obj)
            {
                return obj is PassageKey key && Equals(key);
            }

            public override int GetHashCode()
            {
                return HashCode.Combine(_competitionId, _cnr, _lap, _time);
            }
        }

        /// <summary>
        /// Per-race progress: the last running-time status (null until a status is set), whether
        /// the start pulse was raised, the accepted passages and the last lap per competitor.
        /// </summary>
        private sealed class ReceiverState
        {
            public ScgRunningTimeStatus? Status { get; set; }
            public bool StartRaised { get; set; }
            public HashSet<PassageKey> Passages { get; } = new();
            public Dictionary<int, decimal> LastLaps { get; } = new();

            /// <summary>
            /// Leaves Status alone; the caller sets it right after the reset.
            /// </summary>
            public void ResetForStart()
            {
                StartRaised = false;
                Passages.Clear();
                LastLaps.Clear();
            }
        }
    }
}
