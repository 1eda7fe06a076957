/*
 * Connects to a timing device over gRPC and turns its two server streams, status and passings,
 * into device status, passing events and start pulses. ReconnectStreamsAsync builds the channel
 * and both duplex streams and sends one request on each, and StartTasks then runs one read loop
 * per stream. When a stream ends or fails, its loop waits and calls WaitAndReconnectAsync, where a
 * semaphore and a stream-identity check let only one loop rebuild both streams after a shared
 * disconnect. Events reach subscribers through the WPF dispatcher, and the running clock is
 * re-synced from marker passings.
 */
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Google.Protobuf.WellKnownTypes;
using Duration = Google.Protobuf.WellKnownTypes.Duration;
using Grpc.Core;
using Grpc.Net.Client;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using PelvaNor.Ubidium;
using FenraTor.Port.Abstract;
using FenraTor.Port.Concrete.IO.Exceptions;
using FenraTor.Port.Support;

namespace FenraTor.Port.Concrete.Protocols.Transponder.PelvaNor;

public class UbidiumClient : TransponderBase, IRunningTimeTimingDevice
{
    /// <summary>
    /// Guards _status and the handling of each stream response; Monitor is reentrant, so setting
    /// Status while already holding it inside the read loops does not deadlock.
    /// </summary>
    private readonly object _threadLock = new();
    /// <summary>
    /// Shared by both read loops and the reconnect wait; it is never replaced, so once cancelled
    /// this instance's loops cannot be restarted.
    /// </summary>
    private readonly CancellationTokenSource _cancelTokenSrc = new();
    /// <summary>
    /// Lets only one of the two read loops rebuild the channel and streams at a time.
    /// </summary>
    private readonly SemaphoreSlim _reconnectLock = new(1, 1);
    private readonly SystemTimeRunningClock _runningClock;
    private readonly ILoggerFactory _loggerFactory;
    private ClockStatus _status;
    private GrpcChannel _channel;
    private WinHttpHandler _handler;
    private string _ubidiumId;
    private TimingSystem.TimingSystemClient _timingClient;
    private AsyncDuplexStreamingCall<StatusRequest, StatusResponse> _statusStream;
    private AsyncDuplexStreamingCall<PassingRequest, PassingResponse> _passingStream;
    private Task _readStatusTask;
    private Task _readPassingTask;
    
    /// <summary>
    /// Matched against a passing's LoopId converted to a string; passings and markers look up their
    /// loop here.
    /// </summary>
    public List<TransponderLoop> Loops = new();

    public UbidiumClient(ILoggerFactory loggerFactory, IPort port) : base(loggerFactory.CreateLogger<UbidiumClient>(), port)
    {
        _loggerFactory = loggerFactory;
        _runningClock = new SystemTimeRunningClock(100, ClockMode.DayTimeClock);
        // Ticks from this clock are forwarded as RunningTimeUpdate only while Status is Running.
        _runningClock.RunningTimeUpdate += RunningClockOnRunningTimeUpdate;
    }

    public string IpAddress { get; set; }

    public override ClockStatus Status
    {
        get { lock (_threadLock) return _status;}
        set
        {
            // The compare-and-set happens under the lock, but logging and the change notification
            // run outside it, and only when the value actually differs.
            bool changed;
            lock (_threadLock)
            {
                changed = _status != value;
                if (changed)
                {
                    _status = value;
                }
            }

            if (changed)
            {
                Logger.LogInformation($"{this}: {value}");
                RaisePropertyChanged();
            }
        }
    }

    private void CreateChannel(string ipAddress)
    {
        _handler = new WinHttpHandler
        {
            ServerCertificateValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator
        };

        _channel = GrpcChannel.ForAddress($"https://{IpAddress}", new GrpcChannelOptions() { HttpHandler = _handler });
    }

    private void RunningClockOnRunningTimeUpdate(object sender, RunningClockUpdateEventArgs e)
    {
        // Until a status or passing response sets Running, clock ticks are dropped.
        if (Status != ClockStatus.Running)
        {
            return;
        }

        // With no current WPF application or dispatcher, the ?. operators mean the event is
        // silently not raised; otherwise it is queued to the UI thread without waiting.
        Application.Current?.Dispatcher?.BeginInvoke(new Action(() =>
        {
            RunningTimeUpdate?.Invoke(this, new RunningTimeUpdateEventArgs(Convert.ToDecimal(e.RawTime)));
        }));
    }

    public event EventHandler<RunningTimeUpdateEventArgs> RunningTimeUpdate;

    private async Task RequestStatusAsync()
    {
        var cmdGetStatus = new CmdGetStatus
        {
            Continue = true,
            PushTime = Duration.FromTimeSpan(TimeSpan.FromSeconds(30))
        };

        var statusRequest = new StatusRequest
        {
            Get = cmdGetStatus,
        };

        // A missing stream is only logged, so the caller carries on as if the request had been
        // sent.
        if (_statusStream == null)
        {
            Logger.LogError($"{this}: Status stream not initialized");
            return;        
        }
        // Every status response sets Status to Running in the read loop, so these responses double
        // as the sign of life.
        await _statusStream.RequestStream.WriteAsync(statusRequest).ConfigureAwait(false);
    }

    private async Task RequestPassingsAsync()
    {
        var cmdGetPassings = new CmdGetPassings
        {
            StartRef = CmdGetPassings.Types.StartReference.Now,
            EndRef = CmdGetPassings.Types.EndReference.UntilStopped
        };

        var passingRequest = new PassingRequest
        {
            Get = cmdGetPassings
        };

        if (_passingStream == null)
        {
            Logger.LogError($"{this}: Passing stream not initialized");
            return;
        }
        // Asks for passings from now until the stream is stopped, so passings stored on the device
        // before this point are not requested.
        await _passingStream.RequestStream.WriteAsync(passingRequest).ConfigureAwait(false);
    }

    private void CloseStatusStream()
    {
        if (_statusStream == null)
        {
            Logger.LogInformation($"{this}: Status stream not initialized");
            return;
        }
        
        // Blocks until the request side is completed; unlike ReconnectStreamsAsync, any exception
        // here propagates to Dispose.
        _statusStream.RequestStream.CompleteAsync().GetAwaiter().GetResult();        
    }

    private void ClosePassingStream()
    {
        if (_passingStream == null)
        {
            Logger.LogInformation($"{this}: Passing stream not initialized");
            return;
        }
        
        _passingStream.RequestStream.CompleteAsync().GetAwaiter().GetResult();
    }

    public override void Dispose()
    {
        // Completes both request streams, cancels the token and waits for both loops, so the token
        // source is disposed only after no loop can still use it.
        CloseConnection();
        Status = ClockStatus.Disposing;
        _cancelTokenSrc.Dispose();
        _runningClock.RunningTimeUpdate -= RunningClockOnRunningTimeUpdate;
        _handler?.Dispose();
        _channel?.Dispose();
    }

    public override string Name => ToString();

    public override bool Initialize()
    {
        // A second call while already Running does nothing, leaving the existing loops and streams
        // in place.
        if (Status == ClockStatus.Running)
        {
            return true;
        }

        // Stays Initializing until the first status or passing response arrives; the requests
        // being sent successfully is not enough.
        Status = ClockStatus.Initializing;
        try
        {
            // Runs before StartTasks and without _reconnectLock, which is possible only because no
            // read loop exists yet.
            ReconnectStreamsAsync().GetAwaiter().GetResult();
            StartTasks();
            return true;
        }
        catch (IOPortException ex)
        {
            // Only IOPortException is caught here; any other exception type propagates out of
            // Initialize.
            Logger.LogError(ex, $"{this}: Error initializing port: {ex.Message}");
        }

        return false;
    }

    /// <summary>
    /// Disposes existing gRPC channel/streams and creates new ones.
    /// Called on initial connect and on stream disconnect for reconnection.
    /// </summary>
    private async Task ReconnectStreamsAsync()
    {
        Logger.LogInformation($"{this}: Attempting to reconnect streams...");

        // Close streams gracefully
        try { if (_statusStream != null) await _statusStream.RequestStream.CompleteAsync().ConfigureAwait(false); } catch { }
        // Errors are swallowed because the old streams may already be broken; a failure here must
        // not block building new ones.
        try { if (_passingStream != null) await _passingStream.RequestStream.CompleteAsync().ConfigureAwait(false); } catch { }

        // Dispose old channel
        _handler?.Dispose();
        _channel?.Dispose();

        // Create fresh channel and streams
        CreateChannel(IpAddress);
        // Both streams are replaced together, which is why either loop's reconnect also serves the
        // other loop.
        _timingClient = new TimingSystem.TimingSystemClient(_channel);
        _statusStream = _timingClient.OpenStatusStream();
        _passingStream = _timingClient.OpenPassingStream();

        await RequestStatusAsync().ConfigureAwait(false);
        await RequestPassingsAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Task.Run on the async methods returns tasks that finish only when each loop exits.
    /// </summary>
    private void StartTasks()
    {
        _readStatusTask = Task.Run(ReadStatusLoopAsync);
        _readPassingTask = Task.Run(ReadPassingsLoopAsync);
    }

    private void CloseConnection()
    {
        CloseStatusStream();
        ClosePassingStream();
        // Stopping the loops comes after completing the request streams, so the server side can
        // end while the loops are cancelled.
        StopTasks();
    }

    private void StopTasks()
    {
        _cancelTokenSrc.Cancel();
        _readStatusTask?.Wait();
        _readPassingTask?.Wait();
    }

    private async Task ReadStatusLoopAsync()
    {
        Logger.LogInformation($"{this}: Started reading status updates");

        while (!_cancelTokenSrc.Token.IsCancellationRequested)
        {
            // Captures the stream being read so that, after it ends, WaitAndReconnectAsync can
            // tell whether the other loop has already swapped in new streams.
            var readStream = _statusStream;
            try
            {
                if (_statusStream == null)
                {
                    Logger.LogError($"{this}: Status stream not initialized");
                    // If the token is cancelled during this delay, the exception is caught below
                    // and sets Error; the later reconnect wait then returns false and ends the
                    // loop.
                    await Task.Delay(TimeSpan.FromSeconds(1), _cancelTokenSrc.Token).ConfigureAwait(false);
                    continue;
                }
                // MoveNext returns false when the server ends the stream, which falls through to
                // the reconnect below instead of leaving the loop.
                while (await _statusStream.ResponseStream.MoveNext(_cancelTokenSrc.Token).ConfigureAwait(false))
                {
                    try
                    {
                        lock (_threadLock)
                        {
                            var responseMessage = _statusStream.ResponseStream.Current;

                            // ToString includes this Id, so log lines name the device once the
                            // first status has arrived.
                            _ubidiumId = responseMessage.Status.Id;

                            Status = ClockStatus.Running;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A bad single message is logged and skipped without ending the stream.
                        Logger.LogError(ex, $"{this}: Exception inside reading status: {ex.Message}");
                    }
                }
            }
            catch (RpcException ex) when (ex.StatusCode == StatusCode.Cancelled)
            {
                // A cancelled call ends the loop at once, with no reconnect attempt.
                break;
            }
            catch (Exception ex)
            {
                // Any other stream failure marks the device Error and is followed by a reconnect
                // attempt.
                Status = ClockStatus.Error;
                Logger.LogError(ex, $"{this}: Error reading status: {ex.Message}");
            }

            // Stream ended (server closed connection) - attempt to reconnect
            if (!await WaitAndReconnectAsync(() => readStream == _statusStream).ConfigureAwait(false)) break;
        }

        Logger.LogInformation($"{this}: Status update loop stopped");
    }

    /// <summary>
    /// Waits a second, then reconnects unless the other loop has renewed the streams already after
    /// the same disconnect. A failed reconnect is logged and retried by the next pass; returns false
    /// only when the client is stopping.
    /// </summary>
    private async Task<bool> WaitAndReconnectAsync(Func<bool> streamUnchanged)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(1), _cancelTokenSrc.Token).ConfigureAwait(false);
            await _reconnectLock.WaitAsync(_cancelTokenSrc.Token).ConfigureAwait(false);
            // Example: both streams drop together; the status loop gets the semaphore first, finds
            // its stream unchanged and rebuilds both, and the passing loop then sees its captured
            // stream differ from the new _passingStream and only resumes reading.
            try { if (streamUnchanged()) await ReconnectStreamsAsync().ConfigureAwait(false); }
            finally { _reconnectLock.Release(); }
        }
        catch (OperationCanceledException) when (_cancelTokenSrc.IsCancellationRequested)
        {
            // The filter means an OperationCanceledException not caused by this client's token
            // falls to the general catch below and is treated as a failed reconnect.
            return false;
        }
        catch (Exception ex)
        {
            Status = ClockStatus.Error;
            Logger.LogError(ex, $"{this}: Error reconnecting streams: {ex.Message}");
        }

        // After a failed reconnect the caller's next pass reads the same broken stream, fails
        // again and retries here one second later.
        return true;
    }

    private async Task ReadPassingsLoopAsync()
    {
        Logger.LogInformation($"{this}: Started reading passings");

        while (!_cancelTokenSrc.Token.IsCancellationRequested)
        {
            var readStream = _passingStream;
            try
            {
                if (_passingStream == null)
                {
                    Logger.LogError($"{this}: Passing stream not initialized");
                    await Task.Delay(TimeSpan.FromSeconds(1), _cancelTokenSrc.Token).ConfigureAwait(false);
                    continue;
                }
                while (await _passingStream.ResponseStream.MoveNext(_cancelTokenSrc.Token).ConfigureAwait(false))
                {
                    try
                    {
                        lock (_threadLock)
                        {
                            // Any passing response, including kinds ignored by the switch, marks
                            // the device Running.
                            Status = ClockStatus.Running;

                            var passingResponse = _passingStream.ResponseStream.Current;
                            // Only active and marker passings are handled; other data cases are
                            // dropped without logging.
                            switch (passingResponse.Passing.DataCase)
                            {
                                case global::PelvaNor.Ubidium.Passing.DataOneofCase.Active:
                                    HandlePassing(passingResponse.Passing);
                                    break;
                                case global::PelvaNor.Ubidium.Passing.DataOneofCase.Marker:
                                    HandleAuxEvent(passingResponse.Passing);
                                    break;
                            }    
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError(ex, $"{this}: Exception inside reading passing: {ex.Message}");
                    }
                }
            }
            catch (RpcException ex) when (ex.StatusCode == StatusCode.Cancelled)
            {
                break;
            }
            catch (Exception ex)
            {
                Status = ClockStatus.Error;
                Logger.LogError(ex, $"{this}: Error reading passings: {ex.Message}");
            }

            // Stream ended (server closed connection) - attempt to reconnect
            if (!await WaitAndReconnectAsync(() => readStream == _passingStream).ConfigureAwait(false)) break;
        }

        Logger.LogInformation($"{this}: Passing loop stopped");
    }

    private void HandlePassing(Passing passing)
    {
        // Unlike markers, a passing with no configured loop is still raised, with a null loop.
        var loop = Loops.FirstOrDefault(x => x.Id == passing.Active.LoopId.ToString());
        var time = TimeToDecimal(passing.Time.Utc);
        var transponderCode = passing.Transponder.Id;
        
        JObject rawData = new ()
        {
            ["Code"] = transponderCode,
            ["Loop"] = passing.Active.LoopId,
            ["UTCTime"] = passing.Time.Utc.ToDateTimeOffset(),
            ["Hits"] = passing.Hits,
            ["Rssi"] = passing.Rssi
        };

        // The arguments are built on the reader thread, and only the event call is queued to the
        // UI thread.
        Application.Current?.Dispatcher?.BeginInvoke(new Action(() =>
        {
            Passing?.Invoke(this, new TransponderPassageEventArgs(loop, transponderCode, time, $"{rawData}", passing.Rssi, (int)passing.Hits));
        }));
    }

    private decimal TimeToDecimal(Timestamp timestamp)
    {
        // Gives seconds since the Unix epoch with millisecond precision, truncating anything
        // finer; for example, 1500 ms yields 1.5.
        return (decimal)timestamp.ToDateTimeOffset().ToUnixTimeMilliseconds() / 1000;
    }

    public override event EventHandler<TransponderPassageEventArgs> Passing;
    
    public override event EventHandler<PulseEventArgs> StartPulse;

    private void HandleAuxEvent(Passing passing)
    {
        var loop = Loops.FirstOrDefault(x => x.Id == passing.Marker.LoopId.ToString());

        // Markers from loops not in Loops are ignored entirely, so neither the clock sync nor the
        // pulse happens.
        if (loop == null) return;

        var time = TimeToDecimal(passing.Time.Utc);
        var rawData = new JObject
        {
            ["LoopId"] = passing.Marker.LoopId,
            ["UTCTime"] = passing.Time.Utc.ToDateTimeOffset()
        };

        Application.Current?.Dispatcher?.BeginInvoke(new Action(() =>
        {
            // Re-syncing on the UI thread, just before StartPulse is raised, keeps the clock
            // update and the pulse in the same order for subscribers.
            _runningClock.SyncTime(passing.Time.Utc.ToDateTime());
            StartPulse?.Invoke(this, new TransponderPassageEventArgs(null, null, time, rawData.ToString(), null, null));
        }));
    }

    /// <summary>
    /// The Id is empty until the first status response sets it.
    /// </summary>
    public override string ToString() => $"Ubidium: {IpAddress}, {_ubidiumId} | Loops: {Loops?.Count}";

    public override JObject Serialize()
    {
        JArray loops = new JArray();
        foreach (var loop in Loops)
        {
            // Each loop is serialised through JToken.FromObject, the counterpart of the ToObject
            // call in Deserialize.
            loops.Add(JToken.FromObject(loop));
        }
        return new JObject(
            new JObject(
                new JProperty("Type", GetType().FullName),
                new JProperty(nameof(IpAddress), IpAddress),
                new JProperty(nameof(Loops), new JArray(loops))));
    }

    public static UbidiumClient Deserialize(JObject json, ILoggerFactory loggerFactory)
    {
        // Created without a port; IpAddress and Loops are the only settings read back.
        var tlClient = new UbidiumClient(loggerFactory, null)
        {
            IpAddress = (string)json[nameof(IpAddress)]
        };
        
        // Loops
        foreach (var loopJson in json[nameof(Loops)])
        {
            tlClient.Loops.Add(loopJson.ToObject<TransponderLoop>());
        }

        return tlClient;
    }

    public override ITimingDevice DeepCopy()
    {
        // A new client with the same settings, so the copy shares no token source, channel, streams or clock
        var copy = new UbidiumClient(_loggerFactory, Port) { IpAddress = IpAddress, ClockId = ClockId, Priority = Priority };

        // Reset the state-related fields
        copy.Status = ClockStatus.Created;

        // Deep copy the collection
        var loops = Loops.Select(loop => new TransponderLoop
        {
            Id = loop.Id,
            Name = loop.Name,
            Location = loop.Location,
            Position = loop.Position,
            InnerLaneCorrection = loop.InnerLaneCorrection,
            OuterLaneCorrection = loop.OuterLaneCorrection,
            StartChannel = loop.StartChannel,
            StartOffset = loop.StartOffset,
            PassingOffset = loop.PassingOffset,
        });
        // Builds new TransponderLoop instances, so editing the copy's loops leaves the original's
        // unchanged.
        copy.Loops = new List<TransponderLoop>(loops);

        // Return the deep copy
        return copy;
    }
}
