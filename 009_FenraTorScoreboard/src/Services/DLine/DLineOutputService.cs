/*
 * Drives D-Line serial scoreboard displays from timing messages. DLineTimingState keeps one lane
 * per armband and decides whether each lane shows a finish time, a held passage or the running
 * time. DLineOutputService listens on the UI dispatcher to clock events, scene changes and
 * settings changes. It builds one encoded packet per configured address on every 50 ms tick or
 * change and hands the newest batch to a long-running worker thread. The worker opens the port,
 * sends packets paced to the baud rate, blanks the displays when settings change or on stop, and
 * reports status back through the dispatcher. A generation counter rises on every reset or
 * settings change, so queued input and work from before the change are dropped.
 */
using System.Diagnostics;
using System.Resources;
using System.Threading;

using Microsoft.Extensions.Logging;

using Prism.Mvvm;

using FenraTor.Port.Abstract;
using FenraTor.Port.Concrete.Protocols.Scg;
using FenraTor.Port.Concrete.Protocols.Scoreboard.DLine;
using FenraTor.Scoreboard.Interfaces;
using FenraTor.Scoreboard.Models;
using FenraTor.Scoreboard.Resources.I18N;
using FenraTor.Scoreboard.ViewModels.Scoreboard;

using System.Windows.Threading;

namespace FenraTor.Scoreboard.Services.DLine;

/// <summary>
/// Seconds null means a blank display; Precision goes to the encoder with Seconds, and Display uses
/// 2 for finish and passage times and 1 or 0 for running time.
/// </summary>
internal sealed record DLineTime(decimal? Seconds, int Precision);

/// <summary>
/// Lane state for a single competition, keyed by armband.
/// </summary>
internal sealed class DLineTimingState
{
    /// <summary>
    /// Cnr and StartNumber identify the competitor on the armband; PassageAt and HoldDuration time
    /// the passage display window on the service stopwatch.
    /// </summary>
    private sealed class Lane
    {
        public int Cnr;
        public int StartNumber;
        public decimal RunningTime;
        public ScgRunningTimeStatus Status;
        public decimal? FinishTime;
        public PassageMessage? Passage;
        public TimeSpan PassageAt;
        public TimeSpan HoldDuration;
    }
    /// <summary>
    /// Keys are armbands 0 to 3, the only ones UpdateRunning accepts; Publish reads them by address
    /// index.
    /// </summary>
    private readonly Dictionary<int, Lane> _lanes = new();
    /// <summary>
    /// Null after Reset, so the next running message always counts as a competition change and sets
    /// it.
    /// </summary>
    private int? _competitionId;

    public void Reset()
    {
        _lanes.Clear();
        _competitionId = null;
    }

    public void UpdateRunning(RunningTimeMessage message)
    {
        // Other armbands have no display band and are ignored.
        if (message.Armband is < 0 or > 3)
            return;
        if (_competitionId != message.CompetitionId)
        {
            Reset();
            _competitionId = message.CompetitionId;
        }
        // A null list counts as empty, which prunes every lane and then drops this message at the
        // Contains check.
        var active = message.ActiveCompetitors ?? [];
        // Keys are copied with ToArray before removal, so the dictionary is not changed while it
        // is being enumerated.
        foreach (var armband in _lanes.Where(x => !active.Contains(x.Value.Cnr)).Select(x => x.Key).ToArray())
            _lanes.Remove(armband);
        if (!active.Contains(message.Cnr))
            return;
        // A lane reassigned to another competitor or start number is replaced, so an old finish or
        // passage never shows for the new one.
        if (!_lanes.TryGetValue(message.Armband, out var lane) || lane.Cnr != message.Cnr
            || lane.StartNumber != message.StartNumber)
        {
            lane = new Lane { Cnr = message.Cnr, StartNumber = message.StartNumber };
            _lanes[message.Armband] = lane;
        }
        // A restart into Running clears the earlier finish and passage, so the display returns to
        // running time.
        if (message.Status == ScgRunningTimeStatus.Running && lane.Status != ScgRunningTimeStatus.Running)
        {
            lane.Passage = null;
            lane.FinishTime = null;
        }
        lane.RunningTime = message.Time;
        lane.Status = message.Status;
        // A Finish status freezes the display at this time and drops any held passage.
        if (message.Status == ScgRunningTimeStatus.Finish)
        {
            lane.FinishTime = message.Time;
            lane.Passage = null;
        }
    }

    public void UpdatePassage(PassageMessage message, int delaySeconds, TimeSpan now)
    {
        // Passages for another competition, an empty armband or a different competitor are
        // ignored, including any passage that arrives before the lane's first running message.
        if (_competitionId != message.CompetitionId || !_lanes.TryGetValue(message.Armband, out var lane)
            || lane.Cnr != message.Cnr) return;
        // A final-lap passage acts as the finish time.
        if (message.IsFinalLap)
        {
            lane.FinishTime = message.Time;
            lane.Passage = null;
            return;
        }
        // Once finished, intermediate passages are ignored until a Running transition clears
        // FinishTime.
        if (lane.FinishTime is not null) return;
        lane.Passage = new PassageMessage { Time = message.Time, LapTime = message.LapTime };
        lane.PassageAt = now;
        // A negative delay is clamped to zero, which means the passage is never shown.
        lane.HoldDuration = TimeSpan.FromSeconds(Math.Max(0, delaySeconds));
    }

    /// <summary>
    /// Priority is finish time, then a passage still inside its hold window, then running time.
    /// </summary>
    public DLineTime Display(int armband, TimeSpan now, bool runningTenths)
    {
        if (!_lanes.TryGetValue(armband, out var lane)) return new(null, 0);
        if (lane.FinishTime is not null) return new(lane.FinishTime, 2);
        if (lane.Passage is not null)
        {
            // Example with a 6 s delay and a passage at 10 s: at 12 s held is 2 s, under half, so
            // Time shows; at 14 s LapTime shows; at 16 s held is not below 6 s and running time
            // returns.
            var held = now - lane.PassageAt;
            if (held < lane.HoldDuration)
                return new(held < lane.HoldDuration / 2 ? lane.Passage.Time : lane.Passage.LapTime, 2);
        }
        // Running time shows one decimal with tenths enabled, else whole seconds.
        return new(lane.RunningTime, runningTenths ? 1 : 0);
    }
}

public sealed class DLineOutputService : BindableBase, IDisposable
{
    /// <summary>
    /// A snapshot of settings and packets tagged with the generation it was built in; only the
    /// newest unsent one is kept.
    /// </summary>
    private sealed record Work(long Generation, DLineSettings Settings, string[] Packets);

    private readonly IScoreboardAppContext _context;
    private readonly IDLineSender _sender;
    private readonly Dispatcher _dispatcher;
    private readonly ILogger<DLineOutputService> _logger;
    private readonly ResourceManager _resources = new(typeof(Strings));
    private readonly DLineTimingState _timing = new();
    /// <summary>
    /// Monotonic time source for passage arrival and hold windows.
    /// </summary>
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Guards _pending and the setting of _stopping, shared between Publish, StopAsync and the
    /// worker.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Auto-reset, so several Sets before one wait wake the worker once; that is enough because
    /// only the latest _pending matters.
    /// </summary>
    private readonly AutoResetEvent _signal = new(false);
    private readonly Task _worker;
    private ScoreboardViewModel? _controller;
    private IApplicationClock? _input;
    private Work? _pending;
    private long _generation;
    private bool _disposed;
    private volatile bool _stopping;
    private DLineOutputState _state = DLineOutputState.Disabled;
    private string? _lastError;

    public DLineOutputService(IScoreboardAppContext context, IDLineSender sender, Dispatcher dispatcher,
        ILogger<DLineOutputService> logger)
    {
        _context = context;
        _sender = sender;
        _dispatcher = dispatcher;
        _logger = logger;
        // Ticks republish even without new messages, because passage hold windows expire with time
        // alone.
        _timer = new DispatcherTimer(DispatcherPriority.Background, dispatcher) { Interval = TimeSpan.FromMilliseconds(50) };
        _timer.Tick += Tick;
        // A dedicated thread, because Run blocks in WaitOne and Thread.Sleep.
        _worker = Task.Factory.StartNew(Run, CancellationToken.None, TaskCreationOptions.LongRunning,
            TaskScheduler.Default);
    }

    public DLineOutputState State => _state;
    public string? LastError => _lastError;
    /// <summary>
    /// The resource key is "DLineStatus" plus the state name, falling back to the enum name.
    /// </summary>
    public string StatusText => Text("DLineStatus" + State, State.ToString());

    public string StatusTooltip
    {
        get
        {
            var settings = _context.DLineSettings;
            string[] lanes = [Text("DLineWhite", "White"), Text("DLineRed", "Red"), Text("DLineYellow", "Yellow"), Text("DLineBlue", "Blue")];
            // Each address is labelled by its band's colour and a letter counted from 'A' for
            // address 1, for example "Red 03 (C)".
            var addresses = string.Join(", ", settings.Addresses.Select((a, band) =>
                $"{lanes[band]} {a:00} ({(char)('A' + a - 1)})"));
            return $"D-Line: {StatusText}{Environment.NewLine}{settings.PortName} | {settings.BaudRate} baud | 8N1" +
                $"{Environment.NewLine}{addresses}" +
                (string.IsNullOrEmpty(LastError) ? "" : Environment.NewLine + LastError);
        }
    }

    private string Text(string key, string fallback) => _resources.GetString(key) ?? fallback;

    /// <summary>
    /// Works once; later calls and calls after disposal are ignored. Start subscribes first, then
    /// seeds lanes from the visible rows, and ApplySettings publishes the first batch.
    /// </summary>
    public void Start(ScoreboardViewModel controller)
    {
        if (_disposed || _controller is not null) return;
        _controller = controller;
        _controller.ChangeScene += SceneChanged;
        _context.PropertyChanged += ContextChanged;
        AttachInput();
        CaptureExisting();
        ApplySettings();
    }

    /// <summary>
    /// A new generation makes the worker resend every packet, because its lastGeneration no longer
    /// matches.
    /// </summary>
    public void Refresh() => Dispatch(() =>
    {
        if (_stopping) return;
        AdvanceGeneration();
        Publish();
    });

    private void Tick(object? sender, EventArgs args) => Publish();

    private void ContextChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args) => Dispatch(() =>
    {
        if (_stopping) return;
        switch (args.PropertyName)
        {
            case nameof(IScoreboardAppContext.DLineSettings):
                ApplySettings();
                break;
            // A new clock source moves the subscriptions and discards lanes built from the old
            // source.
            case nameof(IScoreboardAppContext.ApplicationClock):
                DetachInput();
                AttachInput();
                _timing.Reset();
                AdvanceGeneration();
                Publish();
                break;
            case nameof(IScoreboardAppContext.SelectedEvent)
            or nameof(IScoreboardAppContext.SelectedCompetition):
                _timing.Reset();
                AdvanceGeneration();
                Publish();
                break;
            // Only the localized status text depends on culture.
            case nameof(IScoreboardAppContext.CultureInfo):
                NotifyStatus();
                break;
        }
    });

    /// <summary>
    /// The new generation makes the worker skip work built with the old settings.
    /// </summary>
    private void ApplySettings()
    {
        AdvanceGeneration();
        var settings = _context.DLineSettings;
        if (settings.Enabled && settings.IsValid) _timer.Start();
        else _timer.Stop();
        UpdateStatus(settings.Enabled && settings.IsValid
            ? DLineOutputState.Configured : DLineOutputState.Disabled, null);
        Publish();
    }

    private void AttachInput()
    {
        // The instance is kept so DetachInput unsubscribes from the same object later, and
        // QueueInput can reject events from a replaced clock.
        _input = _context.ApplicationClock;
        if (_input is null) return;
        _input.OnReceiveRunningTime += ReceivedRunning;
        _input.OnReceivedPassage += ReceivedPassage;
    }

    private void DetachInput()
    {
        if (_input is null) return;
        _input.OnReceiveRunningTime -= ReceivedRunning;
        _input.OnReceivedPassage -= ReceivedPassage;
        _input = null;
    }

    /// <summary>
    /// Lanes are rebuilt from the rows of the new scene.
    /// </summary>
    private void SceneChanged(object? sender, ChangeSceneEventArgs args)
    {
        _timing.Reset();
        AdvanceGeneration();
        CaptureExisting();
        Publish();
    }

    private void CaptureExisting()
    {
        // Only a Timing scene with a competition has rows to capture.
        if (_controller?.ActiveSceneViewModel is not TimingViewModel { Competition: { } competition } timing) return;
        var races = timing.Races.Cast<RaceRow>().ToArray();
        // Each row is sent with every row's Cnr as the active list, so seeding one row never
        // prunes another.
        foreach (var row in races)
            _timing.UpdateRunning(new RunningTimeMessage
            {
                CompetitionId = timing.Competition!.CompetitionId,
                StartNumber = row.StartNumber,
                Cnr = row.Cnr,
                Armband = (int)row.Armband,
                Time = row.RunningTime,
                Status = row.RunningTimeStatus,
                ActiveCompetitors = [.. races.Select(x => x.Cnr)]
            });
    }

    private void ReceivedRunning(object? sender, ScgRunningTimeEventArgs args)
    {
        // The generation is read when the event arrives; if a reset happens before the dispatched
        // update runs, the update is dropped.
        var generation = Volatile.Read(ref _generation);
        var message = args.RunningTimeMessage;
        QueueInput(sender, generation, message.CompetitionId, () => _timing.UpdateRunning(message));
    }

    private void ReceivedPassage(object? sender, ScgPassageEventArgs args)
    {
        var generation = Volatile.Read(ref _generation);
        var message = args.PassageMessage;
        // Taken on arrival, so the hold window starts when the passage came in, not when the
        // dispatcher ran it.
        var received = _clock.Elapsed;
        QueueInput(sender, generation, message.CompetitionId,
            () => _timing.UpdatePassage(message, _context.PassingDisplayTime, received));
    }

    private void QueueInput(object? source, long generation, int competitionId, Action update)
    {
        if (_stopping || _dispatcher.HasShutdownStarted) return;
        _ = _dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
        {
            // Drops the update if stopping, if the generation moved on, if the sender is no longer
            // the attached clock, or if the Timing scene is not active.
            if (_stopping || generation != _generation || source != _input
                || _controller?.ActiveScene != SceneNames.Timing
                || _controller.ActiveSceneViewModel is not TimingViewModel timing) return;
            // No competition selected clears all lanes.
            if (timing.Competition is null)
            {
                _timing.Reset();
                Publish();
            }
            else if (timing.Competition.CompetitionId == competitionId)
            {
                update();
                Publish();
            }
        }));
    }

    /// <summary>
    /// Interlocked, because event handlers read the counter from other threads.
    /// </summary>
    private void AdvanceGeneration() => Interlocked.Increment(ref _generation);

    /// <summary>
    /// Builds packets on the calling thread and leaves them for the worker; disabled or invalid
    /// settings give an empty batch.
    /// </summary>
    private void Publish()
    {
        if (_stopping || _controller is null) return;
        // Outside a Timing scene with a competition, lane state is discarded.
        if (_controller.ActiveSceneViewModel is not TimingViewModel { Competition: not null })
            _timing.Reset();
        var settings = _context.DLineSettings;
        var packets = settings.Enabled && settings.IsValid
            ? settings.Addresses.Select((address, band) =>
            {
                // Every other scene blanks all displays.
                var time = _controller.ActiveScene == SceneNames.Timing
                    ? _timing.Display(band, _clock.Elapsed, settings.RunningTenths)
                    : new DLineTime(null, 0);
                // Negative times are sent as blank.
                return DLinePacketEncoder.Encode(address, time.Seconds is >= 0 ? time.Seconds : null, time.Precision);
            }).ToArray()
            : [];
        // Taking the same lock as StopAsync means no work is queued once stopping is set.
        lock (_gate)
        {
            if (_stopping) return;
            // Replaces any work the worker has not yet taken.
            _pending = new Work(_generation, settings, packets);
            _ = _signal.Set();
        }
    }

    private void Run()
    {
        DLineSettings? openSettings = null;
        string[]? lastPackets = null;
        // -1 never equals a real generation, since the counter starts at zero and only grows.
        long lastGeneration = -1, failedGeneration = -1;
        long retryAfter = 0;
        try
        {
            while (true)
            {
                _ = _signal.WaitOne();
                Work? work;
                lock (_gate)
                {
                    if (_stopping) return;
                    work = _pending;
                    _pending = null;
                }
                // Work from an older generation is dropped unsent.
                if (work is null || work.Generation != Volatile.Read(ref _generation)) continue;
                // Changed settings blank the old displays and close the port before any reopen.
                if (openSettings != null && openSettings != work.Settings)
                {
                    ClearAndClose(openSettings);
                    openSettings = null;
                    lastPackets = null;
                }
                if (!work.Settings.Enabled || !work.Settings.IsValid) continue;
                // After a failure, the same generation retries no sooner than one second later; a
                // new generation retries at once.
                if (failedGeneration == work.Generation && Environment.TickCount64 < retryAfter) continue;
                try
                {
                    if (openSettings is null)
                    {
                        _sender.Open(work.Settings.PortName, work.Settings.BaudRate);
                        openSettings = work.Settings;
                        lastPackets = null;
                    }
                    for (var band = 0; band < work.Packets.Length; band++)
                    {
                        // A batch stops partway if stopping or superseded.
                        if (_stopping || work.Generation != Volatile.Read(ref _generation)) break;
                        // After a fresh open or a new generation, every packet is sent; otherwise
                        // only packets that differ from the last full batch.
                        if (lastPackets is null || lastGeneration != work.Generation || work.Packets[band] != lastPackets[band])
                            SendPaced(work.Packets[band], work.Settings.BaudRate);
                    }
                    // A partial batch is not recorded, so the next one resends from scratch.
                    if (_stopping || work.Generation != Volatile.Read(ref _generation)) continue;
                    lastPackets = work.Packets;
                    lastGeneration = work.Generation;
                    Report(work.Generation, DLineOutputState.Configured, null);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "D-Line serial communication failed");
                    Report(work.Generation, DLineOutputState.CommunicationError, ex.Message);
                    ClosePort();
                    openSettings = null;
                    lastPackets = null;
                    failedGeneration = work.Generation;
                    retryAfter = Environment.TickCount64 + 1000;
                }
            }
        }
        finally
        {
            // Runs on the worker thread after the stop return, so displays are blanked and the
            // sender disposed on the thread that used them.
            if (openSettings is not null) ClearAndClose(openSettings);
            try
            {
                _sender.Dispose();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "D-Line serial disposal failed");
            }
            _signal.Dispose();
        }
    }

    private void SendPaced(string packet, int baudRate)
    {
        _sender.Send(packet);
        // Ten bits per character for 8N1 framing; a 12-character packet at 9600 baud waits
        // ceil(12.5) = 13 ms.
        Thread.Sleep((int)Math.Ceiling(packet.Length * 10d * 1000 / baudRate));
    }

    /// <summary>
    /// Sends a blank packet to every address; a failure is only logged, and the port is closed
    /// either way.
    /// </summary>
    private void ClearAndClose(DLineSettings settings)
    {
        try
        {
            foreach (var address in settings.Addresses)
                SendPaced(DLinePacketEncoder.Encode(address, null, 0), settings.BaudRate);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "D-Line clearing failed");
        }
        finally
        {
            ClosePort();
        }
    }

    private void ClosePort()
    {
        try
        {
            _sender.Close();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "D-Line serial close failed");
        }
    }

    private void Report(long generation, DLineOutputState state, string? error)
    {
        // Status from a superseded generation is dropped, so an old error cannot overwrite newer
        // status.
        Dispatch(() =>
        {
            if (!_stopping && generation == _generation) UpdateStatus(state, error);
        });
    }

    private void UpdateStatus(DLineOutputState state, string? error)
    {
        // Raises notifications only on an actual change.
        if (_state == state && _lastError == error) return;
        _state = state;
        _lastError = error;
        NotifyStatus();
    }

    private void NotifyStatus()
    {
        RaisePropertyChanged(nameof(State));
        RaisePropertyChanged(nameof(LastError));
        RaisePropertyChanged(nameof(StatusText));
        RaisePropertyChanged(nameof(StatusTooltip));
    }

    /// <summary>
    /// Runs inline on the dispatcher thread, otherwise queues; does nothing after disposal or once
    /// dispatcher shutdown has begun.
    /// </summary>
    private void Dispatch(Action action)
    {
        if (_disposed || _dispatcher.HasShutdownStarted) return;
        if (_dispatcher.CheckAccess()) action();
        else _dispatcher.BeginInvoke(action);
    }

    /// <summary>
    /// Unsubscribes everything first, then under the lock sets stopping, advances the generation,
    /// drops pending work and wakes the worker so it exits; the returned task finishes when the
    /// worker has cleaned up.
    /// </summary>
    public Task StopAsync()
    {
        if (!_stopping)
        {
            _timer.Stop();
            _timer.Tick -= Tick;
            _context.PropertyChanged -= ContextChanged;
            if (_controller is not null) _controller.ChangeScene -= SceneChanged;
            DetachInput();
            lock (_gate)
            {
                _stopping = true;
                AdvanceGeneration();
                _pending = null;
                _ = _signal.Set();
            }
        }
        return _worker;
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Waits at most two seconds for the worker to finish.
        _ = StopAsync().Wait(TimeSpan.FromSeconds(2));
        _disposed = true;
    }
}
