// Stand-in for the MYLAPS SDK's objects (SDK handle, MTA connection, event data, passings, IO events,
// devices, transponders) as the X2 classes call them. There is no X2 server behind it: Connect reports
// a failed connection through the message queue (so the device shows Error), and no passing or IO
// event ever arrives.
using MylapsSDK.Containers;
using static MylapsSDK.MylapsSDKLibrary;

namespace MylapsSDK.Objects
{
    public sealed class SDK : IDisposable
    {
        private readonly Queue<Action> _messages = new();

        private SDK()
        {
        }

        public static SDK CreateSDK(string applicationName) => new();

        public MTA CreateMTA() => new(this);

        internal void Post(Action message)
        {
            lock (_messages)
            {
                _messages.Enqueue(message);
            }
        }

        /// <summary>
        /// Runs the queued callbacks on the calling thread; with none queued and wait set, waits
        /// out the timeout.
        /// </summary>
        public void ProcessMessageQueue(bool wait, TimeSpan timeout)
        {
            var ran = false;
            while (true)
            {
                Action message;
                lock (_messages)
                {
                    if (!_messages.TryDequeue(out message))
                    {
                        break;
                    }
                }

                message();
                ran = true;
            }

            if (!ran && wait)
            {
                Thread.Sleep(timeout);
            }
        }

        public void Dispose()
        {
        }
    }

    public sealed class MTA
    {
        private readonly SDK _sdk;

        internal MTA(SDK sdk) => _sdk = sdk;

        public event Action<bool, MTA> NotifyConnectHandlers;
        public event Action<CONNECTIONSTATE, MTA> NotifyConnectionStateHandlers;

        public DeviceContainer DeviceContainer { get; } = new();
        public TransponderContainer TransponderContainer { get; } = new();

        public void Connect(string hostName, string userName, string password)
        {
            _sdk.Post(() => NotifyConnectionStateHandlers?.Invoke(CONNECTIONSTATE.MTA_CONNECT_STARTED, this));
            _sdk.Post(() => NotifyConnectionStateHandlers?.Invoke(CONNECTIONSTATE.MTA_CONNECT_FAILED, this));
        }

        public void SubscribeToObjectData(MTAOBJECTDATA objectData)
        {
        }

        public EventData CreateEventDataLive() => new(this);
    }

    public sealed class EventData
    {
        internal EventData(MTA mta) => MTA = mta;

        public MTA MTA { get; }
        public PassingContainer PassingContainer { get; } = new();
        public IOEventContainer IOEventContainer { get; } = new();

        public void SubscribeToEventData(MTAEVENTDATA eventData, uint count, bool historic)
        {
        }
    }

    /// <summary>
    /// UTCTime is in microseconds since the Unix epoch. None is ever made without a server.
    /// </summary>
    public sealed class Passing
    {
        public ulong UTCTime { get; }
        public uint TransponderID { get; }
        public uint LoopID { get; }
        public uint Hits { get; }
        public float GetStrength() => 0f;
    }

    /// <summary>
    /// UTCTime is in microseconds since the Unix epoch; channels count from zero. None is ever made
    /// without a server.
    /// </summary>
    public sealed class IOEvent
    {
        public ulong UTCTime { get; }
        public DateTime UTCTimeAsDateTime => DateTime.UnixEpoch.AddTicks((long)UTCTime * 10);
        public uint DeviceID { get; }
        public uint IOTerminalID { get; }
        public uint GetChannel() => 0;
    }

    public sealed class Device
    {
        public uint LoopID { get; }
    }

    public sealed class Transponder
    {
        public string Label { get; }
    }
}
