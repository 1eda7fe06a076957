/*
 * Mirrors the active scoreboard scene to a Venus 7000 display over UDP. Scene, view-model, row and
 * collection change events all lead to Invalidate, which merges them into one Background-priority
 * render on the UI dispatcher. The rendered frame becomes the single pending Work item under
 * _gate, and a loop started in the constructor sends it. A generation counter with its own
 * cancellation source discards work that belongs to earlier settings or scenes. Clear frames,
 * queued on a settings change or on stop, are sent before any pending frame. Start must be called
 * before anything is rendered, and StopAsync or Dispose ends the loop.
 */
using Microsoft.Extensions.Logging;
using Prism.Mvvm;
using FenraTor.Infrastructure;
using FenraTor.Port.Concrete.Protocols.Scoreboard.Venus7000;
using FenraTor.Scoreboard.Interfaces;
using FenraTor.Scoreboard.Models;
using FenraTor.Scoreboard.Resources.I18N;
using FenraTor.Scoreboard.ViewModels.Scoreboard;
using System.Resources;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows.Threading;

namespace FenraTor.Scoreboard.Services.Venus;

public sealed class VenusOutputService : BindableBase, IDisposable
{
    private readonly ResourceManager _resources = new(typeof(Strings));
    private readonly IScoreboardAppContext _context;
    private readonly IVenus7000Sender _sender;
    private readonly Dispatcher _dispatcher;
    private readonly ILogger<VenusOutputService> _logger;
    private readonly VenusSceneRenderer _renderer = new();
    private readonly object _gate = new();
    /// <summary>
    /// Maximum count is 1 and Wake releases only at count 0, so many wakes collapse into one and
    /// the worker empties both queues each time it runs.
    /// </summary>
    private readonly SemaphoreSlim _signal = new(0, 1);
    private readonly CancellationTokenSource _shutdown = new();
    private readonly Task _worker;
    /// <summary>
    /// Clear frames for destinations being left; they carry generation 0 and the shutdown token, so
    /// generation changes never cancel them.
    /// </summary>
    private readonly Queue<Work> _clears = new();
    private readonly List<INotifyPropertyChanged> _rows = new();
    private CancellationTokenSource _generationCancellation = new();
    private ScoreboardViewModel? _controller;
    private ViewModel? _model;
    private INotifyCollectionChanged? _collection;
    /// <summary>
    /// Holds only the newest frame; a later render overwrites it, so frames the worker has not
    /// reached yet are dropped.
    /// </summary>
    private Work? _pending;
    private VenusSettings? _settings;
    private long _generation;
    private bool _captureQueued, _stopping, _disposed;
    private VenusOutputState _state;
    private string? _lastError;
    private DateTimeOffset? _lastSuccessfulSend;

    public VenusOutputService(IScoreboardAppContext context, IVenus7000Sender sender, Dispatcher dispatcher, ILogger<VenusOutputService> logger)
    {
        _context = context;
        _sender = sender;
        _dispatcher = dispatcher;
        _logger = logger;
        // The loop starts at once but blocks on _signal until settings or a render wake it.
        _worker = Task.Run(RunAsync);
    }
    public VenusOutputState State => _state;
    public DateTimeOffset? LastSuccessfulSend => _lastSuccessfulSend;
    public string? LastError => _lastError;
    /// <summary>
    /// The resource key is built from the enum name, e.g. "VenusStatusSending", with the plain name
    /// used when the key is missing.
    /// </summary>
    public string StatusText => "Venus: " + Text("VenusStatus" + State, State.ToString());
    public string StatusTooltip => StatusText + Environment.NewLine + string.Format(Text("VenusTooltip", "IP: {0}\nUDP: main {1}, timing {2}"), _context.VenusSettings.IpAddress, _context.VenusSettings.MainPort, _context.VenusSettings.TimingPort) + (string.IsNullOrEmpty(LastError) ? "" : Environment.NewLine + LastError);
    private string Text(string key, string fallback) => _resources.GetString(key) ?? fallback;

    public void Start(ScoreboardViewModel controller)
    {
        // A second Start, or a Start after Dispose, does nothing.
        if (_disposed || _controller is not null) return;
        // ApplySettings adopts the current settings on this first call because _settings is still
        // null.
        _controller = controller; _controller.ChangeScene += SceneChanged; _context.PropertyChanged += ContextChanged; Attach(); ApplySettings();
    }
    public void Refresh() => Dispatch(() =>
    {
        if (_stopping || _settings?.Enabled != true || !_settings.IsValid) return;
        // A new generation makes the worker treat the next frame as a scene change and resend both
        // packets even if the text is the same.
        lock (_gate) AdvanceGeneration();
        UpdateStatus(VenusOutputState.Starting);
        Invalidate();
    });
    private void ContextChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(IScoreboardAppContext.VenusSettings))
            Dispatch(ApplySettings);
        else if (args.PropertyName == nameof(IScoreboardAppContext.CultureInfo))
            Dispatch(NotifyStatus);
    }
    private void ApplySettings()
    {
        if (_stopping) return;
        var settings = _context.VenusSettings;
        // Compared by reference, so a new settings object with equal values still counts as a
        // change.
        if (ReferenceEquals(_settings, settings)) return;
        lock (_gate)
        {
            // The previous valid destination gets a clear frame so it does not keep showing old
            // content.
            if (_settings?.Enabled == true && _settings.IsValid)
                _clears.Enqueue(new Work(0, _settings, VenusFrame.Clear, _shutdown.Token));
            _settings = settings;
            AdvanceGeneration();
            Wake();
        }
        // Disabled gives Off, enabled but invalid gives Error with a message, and enabled and
        // valid gives Starting.
        UpdateStatus(settings.Enabled ? settings.IsValid ? VenusOutputState.Starting : VenusOutputState.Error : VenusOutputState.Off,
            settings.Enabled && !settings.IsValid ? Text("VenusInvalidDestination", "Invalid Venus IP address or UDP port.") : null);
        Invalidate();
    }
    /// <summary>
    /// The old view model is unhooked before the new one is attached, and the new generation forces
    /// a full resend for the new scene.
    /// </summary>
    private void SceneChanged(object? sender, ChangeSceneEventArgs args) { Detach(); lock (_gate) AdvanceGeneration(); Attach(); Invalidate(); }
    private void AdvanceGeneration()
    {
        // Cancelling the old source aborts the send in progress and marks queued work from that
        // generation so the worker skips it.
        _generationCancellation.Cancel(); _generationCancellation.Dispose(); _generationCancellation = new();
        _generation++; _pending = null;
    }
    private void Attach()
    {
        _model = _controller!.ActiveSceneViewModel;
        if (_model is null) return;
        _model.PropertyChanged += ModelChanged;
        // Only these three view-model types expose a collection to watch; any other type has none.
        _collection = _model switch { TimingViewModel v => v.Races, DrawViewModel v => v.DrawCollectionView, ResultsViewModel v => v.ResultsCollectionView, _ => null };
        if (_collection is not null) _collection.CollectionChanged += CollectionChanged;
        AttachRows();
    }
    private void AttachRows()
    {
        // Rows are hooked again on every collection change so added rows are tracked and removed
        // rows are released; unhooking first avoids double subscription.
        foreach (var row in _rows) row.PropertyChanged -= ModelChanged;
        _rows.Clear();
        System.Collections.IEnumerable rows = _model switch { TimingViewModel v => v.Races, DrawViewModel v => v.DrawCollectionView, ResultsViewModel v => v.ResultsCollectionView, _ => Array.Empty<object>() };
        foreach (var row in rows.OfType<INotifyPropertyChanged>()) { _rows.Add(row); row.PropertyChanged += ModelChanged; }
    }
    private void Detach()
    {
        if (_model is not null) _model.PropertyChanged -= ModelChanged;
        if (_collection is not null) _collection.CollectionChanged -= CollectionChanged;
        foreach (var row in _rows) row.PropertyChanged -= ModelChanged;
        _rows.Clear(); _collection = null; _model = null;
    }
    private void CollectionChanged(object? sender, NotifyCollectionChangedEventArgs args) { AttachRows(); Invalidate(); }
    private void ModelChanged(object? sender, PropertyChangedEventArgs args) => Invalidate();
    private void Invalidate()
    {
        // Calls from other threads are posted back, so the flags below are only read and written
        // on the dispatcher.
        if (!_dispatcher.CheckAccess()) { Dispatch(Invalidate); return; }
        // Merges bursts of changes into one queued render.
        if (_captureQueued || _stopping || _settings?.Enabled != true || !_settings.IsValid) return;
        _captureQueued = true;
        _dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
        {
            // The flag is cleared first so any later change schedules a new render; settings are
            // checked again because they may have changed while the render was queued.
            _captureQueued = false; if (_stopping || !_settings.Enabled || !_settings.IsValid) return;
            // The frame is stamped with the current generation and token, so a later
            // AdvanceGeneration makes it obsolete.
            try { var frame = _renderer.Render(_controller!.ActiveScene, _controller.ActiveSceneViewModel); lock (_gate) { _pending = new(_generation, _settings, frame, _generationCancellation.Token); Wake(); } }
            catch (Exception ex) { _logger.LogError(ex, "Venus scene rendering failed"); lock (_gate) AdvanceGeneration(); UpdateStatus(VenusOutputState.Error, ex.Message); }
        }));
    }
    private void Wake() { if (_signal.CurrentCount == 0) _signal.Release(); }
    private async Task RunAsync()
    {
        // last is the most recent frame sent successfully and is the base for sending only changed
        // packets.
        VenusFrame? last = null; long lastGeneration = -1;
        try
        {
            while (true)
            {
                // Throws once _shutdown is cancelled; the outer catch ends the loop.
                await _signal.WaitAsync(_shutdown.Token).ConfigureAwait(false);
                while (true)
                {
                    Work? work; bool clear;
                    lock (_gate)
                    {
                        // Clear frames are sent before the pending frame.
                        clear = _clears.Count != 0;
                        work = clear ? _clears.Dequeue() : _pending;
                        if (!clear) _pending = null;
                        // The worker returns only when both queues are empty, so a clear queued by
                        // StopAsync is sent before the loop ends.
                        if (work is null) { if (_stopping) return; break; }
                    }
                    if (work.Token.IsCancellationRequested) continue;
                    // For example, with the same generation and only the timing text changed, main
                    // stays null and only the timing packet is sent.
                    bool changedScene = clear || last is null || work.Generation != lastGeneration;
                    byte[]? main = changedScene || work.Frame.MainText != last!.MainText ? Venus7000PacketEncoder.EncodeMain(work.Frame.MainText) : null;
                    byte[]? timing = changedScene || work.Frame.TimingText != last!.TimingText ? Venus7000PacketEncoder.EncodeTiming(work.Frame.TimingText) : null;
                    // Nothing differs from the last frame, so no datagram is sent.
                    if (main is null && timing is null) continue;
                    try
                    {
                        await _sender.SendAsync(work.Settings.IpAddress, work.Settings.MainPort, work.Settings.TimingPort, main, timing, work.Token).ConfigureAwait(false);
                        // Clear frames leave last and the status unchanged.
                        if (clear) continue;
                        last = work.Frame; lastGeneration = work.Generation;
                        var success = DateTimeOffset.Now;
                        // Status is updated only if no newer generation began during the send.
                        Dispatch(() => { if (!_stopping && work.Generation == _generation) { _lastSuccessfulSend = success; UpdateStatus(VenusOutputState.Sending); } });
                    }
                    catch (OperationCanceledException) when (work.Token.IsCancellationRequested) { /* Generation change or final stop discarded this frame. */ }
                    catch (Exception ex)
                    {
                        // Resetting last makes the next frame resend both packets.
                        last = null;
                        _logger.LogError(ex, "Venus UDP transmission failed");
                        Dispatch(() => { if (!clear && !_stopping && work.Generation == _generation) UpdateStatus(VenusOutputState.Error, ex.Message); });
                    }
                }
            }
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested) { /* Service stopped. */ }
    }
    private void Dispatch(Action action)
    {
        // After Dispose or once the dispatcher shuts down, actions are dropped.
        if (_disposed || _dispatcher.HasShutdownStarted) return;
        if (_dispatcher.CheckAccess()) action(); else _dispatcher.BeginInvoke(action);
    }
    private void UpdateStatus(VenusOutputState state, string? error = null)
    {
        // Switching to Off without an error keeps the previous error text; any other state
        // replaces it.
        _state = state; if (error is not null || state != VenusOutputState.Off) _lastError = error;
        NotifyStatus();
    }
    private void NotifyStatus()
    {
        RaisePropertyChanged(nameof(State)); RaisePropertyChanged(nameof(LastSuccessfulSend));
        RaisePropertyChanged(nameof(LastError)); RaisePropertyChanged(nameof(StatusText)); RaisePropertyChanged(nameof(StatusTooltip));
    }
    /// <summary>
    /// Unhooks all events, queues a clear for a valid destination and stops the worker; repeated
    /// calls just return the same worker task.
    /// </summary>
    public Task StopAsync()
    {
        if (!_stopping)
        {
            _context.PropertyChanged -= ContextChanged; if (_controller is not null) _controller.ChangeScene -= SceneChanged;
            Detach();
            lock (_gate)
            {
                if (_settings?.Enabled == true && _settings.IsValid)
                    _clears.Enqueue(new Work(0, _settings, VenusFrame.Clear, _shutdown.Token));
                _stopping = true; AdvanceGeneration(); Wake();
            }
            // The queued clear uses the shutdown token, so a send that hangs is aborted after one
            // second.
            _shutdown.CancelAfter(TimeSpan.FromSeconds(1));
        }
        return _worker;
    }
    public void Dispose()
    {
        if (_disposed) return;
        // Waits up to one second; the finally block then cancels at once and disposes the sender
        // even if the wait timed out or threw.
        try { StopAsync().Wait(TimeSpan.FromSeconds(1)); }
        finally { _disposed = true; _shutdown.Cancel(); _sender.Dispose(); }
    }
    /// <summary>
    /// One frame to send, bound to the generation and destination it was rendered for.
    /// </summary>
    private sealed record Work(long Generation, VenusSettings Settings, VenusFrame Frame, CancellationToken Token);
}
