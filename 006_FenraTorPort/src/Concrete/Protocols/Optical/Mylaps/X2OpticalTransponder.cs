/*
 * Connects to an X2 server through the Mylaps SDK on a background thread and turns its I/O events
 * on configured channels into Pulse events carrying a per-channel offset. The worker thread owns
 * the SDK handle and connects with HostName, UserName and Password. It then pumps the message
 * queue until the status leaves Running, and Dispose ends it by setting Disposing under
 * _threadLock. Each accepted pulse also syncs a system-time running clock, whose ticks are
 * forwarded as RunningTimeUpdate while Running. Events are raised on the WPF dispatcher.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using Microsoft.Extensions.Logging;
using MylapsSDK;
using MylapsSDK.Containers;
using static MylapsSDK.MylapsSDKLibrary;
using MylapsSDK.Objects;
using Newtonsoft.Json.Linq;
using FenraTor.Port.Abstract;
using FenraTor.Port.Concrete.IO.Exceptions;
using FenraTor.Port.Support;
using EventArgs = MylapsSDK.MylapsSDKLibrary.EventArgs;
using SDK = MylapsSDK.Objects.SDK;

namespace FenraTor.Port.Concrete.Protocols.Optical.Mylaps;

/// <summary>
/// Interoperability class with the Mylaps X2 optical transponder via the MylabsSDK
/// </summary>
public class X2OpticalTransponder : OpticalBase
{
    /// <summary>
    /// Scales the raw UTCTime integer to a decimal time; for example, 3723500000 becomes 3723.5.
    /// </summary>
    private static readonly decimal Divider = 1000000;

    private readonly SystemTimeRunningClock _runningClock;
    private readonly ILogger<X2OpticalTransponder> _logger;
    private ClockStatus _status;
    private Thread? _x2Thread;

    /// <summary>
    /// Serializes status changes between Dispose and the worker's connect and switch to Running.
    /// </summary>
    private readonly object _threadLock = new();
    /// <summary>
    /// Last accepted pulse time per channel number, used by OnAuxiliaryEvent to drop repeats within
    /// 0.01.
    /// </summary>
    private readonly ConcurrentDictionary<int, decimal> _lastPulses = new();

    /// <summary>
    /// Channel assignments. SDK channel numbers are zero-based and are matched here after adding
    /// one.
    /// </summary>
    public List<X2Input> Inputs = [];

    public X2OpticalTransponder(ILoggerFactory loggerFactory, IPort port) : base(port)
    {
        _logger = loggerFactory.CreateLogger<X2OpticalTransponder>();

        _runningClock = new SystemTimeRunningClock(100, ClockMode.DayTimeClock);
        _runningClock.RunningTimeUpdate += RunningClockOnRunningTimeUpdate;

        Status = ClockStatus.Created;
    }

    public string? HostName { get; set; }

    public string? UserName { get; set; }

    public string? Password { get; set; }

    /// <inheritdoc />
    public override string Name => ToString();

    /// <inheritdoc />
    public override ClockStatus Status
    {
        get => _status;
        set
        {
            if (value == _status) return;
            _status = value;

            _logger.LogInformation($"{this}: {_status}");
            RaisePropertyChanged(nameof(Status));
        }
    }

    private void RunningClockOnRunningTimeUpdate(object? sender, RunningClockUpdateEventArgs e)
    {
        // Clock ticks are forwarded only while Running, so none reach subscribers during
        // connection, after an error or once disposing.
        if (Status != ClockStatus.Running)
            return;

        Application.Current?.Dispatcher.BeginInvoke(() => RunningTimeUpdate?.Invoke(this, new RunningTimeUpdateEventArgs(Convert.ToDecimal(e.RawTime))));
    }

    /// <inheritdoc />
    public override event EventHandler<RunningTimeUpdateEventArgs>? RunningTimeUpdate;

    /// <inheritdoc />
    public override bool Initialize()
    {
        // A device that is already Running is left as it is. The connection is made on the worker
        // thread, so true means the thread started, not that the server was reached; the status
        // becomes Running only later.
        if (Status == ClockStatus.Running) return true;

        Status = ClockStatus.Initializing;
        try
        {
            _x2Thread = new Thread(ProcessX2Messages);
            // A background thread does not keep the process alive.
            _x2Thread.IsBackground = true;
            _x2Thread.Start();

            return true;
        }
        catch (IOPortException e)
        {
            _logger.LogError(e, $"{this}: Error initializing port: {e.Message}");
        }

        return false;
    }

    /// <inheritdoc />
    public override JObject Serialize()
    {
        var inputs = new JArray();
        foreach (var input in Inputs)
            inputs.Add(new JObject(
                new JProperty(nameof(input.Channel), input.Channel),
                new JProperty(nameof(input.TriggerType), input.TriggerType),
                new JProperty(nameof(input.Offset), input.Offset)));

        // Settings are returned as a single flat object; Deserialize reads the properties directly
        // from the object it is given.
        return new JObject(
                new JProperty("Type", GetType().FullName),
                new JProperty(nameof(HostName), HostName),
                new JProperty(nameof(UserName), UserName),
                new JProperty(nameof(Password), Password),
                new JProperty(nameof(Inputs), new JArray(inputs)));
    }

    /// <summary>
    /// Deserialize a message into an optical transponder object
    /// </summary>
    /// <param name="json">the message in JSON form</param>
    /// <param name="loggerFactory"></param>
    /// <returns>the deserialized object</returns>
    public static X2OpticalTransponder Deserialize(JObject json, ILoggerFactory loggerFactory)
    {
        // No IPort is used; connection details come only from the three flat properties.
        var handler = new X2OpticalTransponder(loggerFactory, null);
        handler.HostName = (string?)json[nameof(HostName)];
        handler.UserName = (string?)json[nameof(UserName)];
        handler.Password = (string?)json[nameof(Password)];
        foreach (var input in (JArray)json[nameof(Inputs)])
            handler.Inputs.Add(new X2Input
                {
                    Channel = (int)input["Channel"],
                    TriggerType = (TriggerType)(int)input["TriggerType"],
                    Offset = (decimal)input["Offset"]
                }
            );
        return handler;
    }

    /// <inheritdoc />
    public override ITimingDevice DeepCopy()
    {
        var copy = (X2OpticalTransponder)MemberwiseClone();
        var inputs = copy.Inputs.Select(input => new X2Input { Channel = input.Channel, Offset = input.Offset, TriggerType = input.TriggerType }).ToList();
        copy.Inputs = new List<X2Input>(inputs);
        // The copy starts as Created through the setter, so it logs and raises PropertyChanged on
        // itself. The running clock, pulse history and lock object are references shared by
        // MemberwiseClone.
        copy.Status = ClockStatus.Created;
        return copy;
    }

    /// <inheritdoc />
    public override void Dispose()
    {
        // Taking the lock stops this from interleaving with Connect or the switch to Running, so a
        // device disposed during connection never enters the loop. Otherwise the worker notices
        // Disposing after its current queue wait of up to one second.
        lock (_threadLock)
        {
            Status = ClockStatus.Disposing;
        }

        _runningClock.RunningTimeUpdate -= RunningClockOnRunningTimeUpdate;
    }

    public override event EventHandler<OpticalPulseEventArgs>? Pulse;

    private void ProcessX2Messages(object? connectionString)
    {
        // The SDK handle is disposed when this method returns, that is, once the loop ends.
        using var ioHandle = SDK.CreateSDK($"{nameof(FenraTor)}{nameof(Optical)}");


        var serverName = HostName!;
        var mta = ioHandle.CreateMTA();

        mta.NotifyConnectHandlers += NotifyConnectHandlers;
        mta.NotifyConnectionStateHandlers += NotifyConnectionStateHandlers;

        // Connect runs inside the lock; this method takes it again only for the switch to Running.
        lock (_threadLock)
        {
            mta.Connect(serverName, UserName!, Password!);
        }

        mta.SubscribeToObjectData(MTAOBJECTDATA.MTA_OBJECT_STATION);
        mta.SubscribeToObjectData(MTAOBJECTDATA.MTA_OBJECT_STATUS_HEARTBEAT);
        mta.SubscribeToObjectData(MTAOBJECTDATA.MTA_OBJECT_STATIONCONFIG);

        var eventData = mta.CreateEventDataLive();
        // OnAuxiliaryEvent receives this container's I/O events for the live subscriptions below.
        eventData.IOEventContainer.NotifyHandlers += OnAuxiliaryEvent;
        eventData.SubscribeToEventData(MTAEVENTDATA.MTA_EVENT_AUXILIARY, uint.MaxValue, false);
        eventData.SubscribeToEventData(MTAEVENTDATA.MTA_EVENT_DECODER_DATA, uint.MaxValue, false);

        lock (_threadLock)
        {
            // The field is written directly, so the switch to Running is neither logged nor
            // announced through PropertyChanged.
            if (_status != ClockStatus.Disposing)
                _status = ClockStatus.Running;
        }

        // Any status other than Running ends the loop. Examples are Disposing from Dispose, Error
        // from a failed connection or authentication, and Created from NotifyConnectHandlers.
        while (_status == ClockStatus.Running)
            ioHandle.ProcessMessageQueue(true, TimeSpan.FromSeconds(1));
    }

    /// <summary>
    /// Retrieve the optical configuration for a specific channel
    /// </summary>
    /// <param name="channel">The channel to retrieve the configuration for</param>
    /// <returns>the configuration for the channel; null when not found</returns>
    public X2Input? GetChannel(int channel)
    {
        // The first matching entry wins when a channel is configured twice.
        return Inputs.FirstOrDefault(x => x.Channel == channel);
    }

    /// <summary>
    /// Process incoming auxiliary events from optical devices
    /// </summary>
    /// <param name="notifyType">The type of event delivery</param>
    /// <param name="ioEvents">The recevied events</param>
    /// <param name="eventData">The stream of event data</param>
    private void OnAuxiliaryEvent(MDP_NOTIFY_TYPE notifyType, List<IOEvent> ioEvents, EventData eventData)
    {
        // Live and buffered deliveries are processed; other notify types are ignored.
        if (notifyType is not (MDP_NOTIFY_TYPE.MDP_NOTIFY_TYPE_LIVE or MDP_NOTIFY_TYPE.MDP_NOTIFY_TYPE_BUFFERED))
            return;

        // Events are taken in time order, so the per-channel repeat check compares neighbouring
        // pulses.
        foreach (var ioEvent in ioEvents.OrderBy(x => x.UTCTime))
        {
            // SDK channels start at zero, so SDK channel 0 matches an input with Channel 1.
            // Unconfigured channels are skipped.
            var channelNumber = Convert.ToInt32(ioEvent.GetChannel()) + 1;
            var channel = GetChannel(channelNumber);
            if (channel is null)
                continue;
            var time = (decimal)ioEvent.UTCTime / Divider + channel.Offset;

            // A pulse within 0.01 of the last accepted one on the same channel is dropped and not
            // recorded. For example, 3723.500 then 3723.508 keeps only the first, and a later
            // 3723.515 is accepted because it is compared with 3723.500.
            if (_lastPulses.TryGetValue(channel.Channel, out var lastPulseValue) &&
                Math.Abs(time - lastPulseValue) <= new decimal(0.01)) continue;
            _lastPulses[channel.Channel] = time;
            // Each accepted pulse resynchronizes the running clock to the event's time.
            _runningClock.SyncTime(ioEvent.UTCTimeAsDateTime);

            // The raw data records the one-based channel number and the unscaled UTCTime.
            var rawData = new JObject
                        {
                            new JProperty(nameof(channel.TriggerType), channel.TriggerType),
                            new JProperty(nameof(ioEvent.UTCTime), ioEvent.UTCTime),
                            new JProperty(nameof(channel.Channel), channelNumber)
                        };

            Application.Current?.Dispatcher.BeginInvoke(() => Pulse?.Invoke(this, new OpticalPulseEventArgs(channel.TriggerType, time, rawData.ToString())));
        }
    }

    /// <inheritdoc />
    public override string ToString()
    {
        return $"X2-Optical: {HostName}";
    }

    private void NotifyConnectionStateHandlers(CONNECTIONSTATE connectionState, MylapsSDK.Objects.MTA subject)
    {
        switch (connectionState)
        {
            case CONNECTIONSTATE.MTA_CONNECT_STARTED:
                _logger.LogInformation($"Trying to connect to the X2 Server");
                break;
            case CONNECTIONSTATE.MTA_CONNECT_FAILED:
                _logger.LogWarning($"The connection to the X2 server failed to establish");
                // A failed connection or authentication sets Error through the setter, which also
                // stops the worker loop.
                Status = ClockStatus.Error;
                break;
            case CONNECTIONSTATE.MTA_CONNECT_ESTABLISHED:
                _logger.LogInformation($"Connection to X2 server established, trying to authenticate");
                break;
            case CONNECTIONSTATE.MTA_AUTHENTICATION_FAILED:
                _logger.LogWarning($"Failed to authenticate against the X2 Server");
                Status = ClockStatus.Error;
                break;
            case CONNECTIONSTATE.MTA_AUTHENTICATION_ESTABLISHED:
                _logger.LogInformation($"Receiving streaming data from X2 Server");
                break;
            case CONNECTIONSTATE.MTA_DISCONNECTED:
                _logger.LogInformation($"Stopped streaming data from X2 Server");
                break;
            case CONNECTIONSTATE.MTA_CONNECTION_LOST:
                _logger.LogWarning($"Trying to reconnect to the X2 Server");
                break;
            case CONNECTIONSTATE.MTA_USER_INITIATED_DISCONNECT:
                _logger.LogWarning($"User explicitly killed the Connection to X2");
                break;
        }

        return;
    }

    private void NotifyConnectHandlers(bool isConnected, MylapsSDK.Objects.MTA subject)
    {
        // A disconnect writes the field directly, so no PropertyChanged is raised. The worker loop
        // stops because the status is no longer Running.
        if (!isConnected)
            _status = ClockStatus.Created;
    }
}
