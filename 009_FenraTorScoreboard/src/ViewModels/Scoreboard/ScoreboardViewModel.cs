/*
 * Holds a scoreboard's window placement, padding, layout and page sizes, switches which scene view
 * model is shown, and tracks whether a race is in progress from the application clock's running
 * time messages. Geometry, padding, layout and page size setters raise OnSave, and Serialize and
 * Deserialize round-trip those same values as JSON. ShowScreen either creates a new scene view
 * model and hands it out through ChangeScene, or, for the paged scenes, advances the page of the
 * one already shown; a replaced model is disposed. The clock subscription follows the app
 * context's ApplicationClock property and is dropped in Dispose.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using FenraTor.Infrastructure;
using FenraTor.Port.Concrete.Protocols.Scg;
using Newtonsoft.Json.Linq;
using Prism.Commands;
using FenraTor.Scoreboard.Interfaces;

namespace FenraTor.Scoreboard.ViewModels.Scoreboard;

public class ScoreboardViewModel : ViewModel, IScoreboardController
{
    private readonly IScoreboardAppContext _appContext;
    /// <summary>
    /// Last Running timestamp per skater, keyed by the message Cnr; an entry is removed on any
    /// other status, and all are dropped when the competition or the clock changes.
    /// </summary>
    private readonly Dictionary<int, long> _lastRunningTime = [];
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Increases each time the clock is replaced and each time a skater starts running after being
    /// absent for at least RunningTimeTimeout.
    /// </summary>
    private int _raceActivityRevision;

    public ScoreboardViewModel(IScoreboardAppContext appContext) : this(appContext, TimeProvider.System)
    {
    }

    internal ScoreboardViewModel(IScoreboardAppContext appContext, TimeProvider timeProvider)
    {
        _timeProvider = timeProvider;
        _appContext = appContext;
        _appContext.PropertyChanged += OnAppContextChanged;
        // Hooks the clock that is current at construction; later replacements arrive through
        // OnAppContextChanged.
        ObserveApplicationClock();
    }

    /// <summary>
    /// Null while any skater has had a Running message within the timeout; otherwise it is the
    /// current revision. Callers can compare revisions to see whether a new race started since they
    /// last checked.
    /// </summary>
    internal int? IdleRaceRevision
    {
        get
        {
            // Example with the 6 second timeout: Running messages at 0 s and 2 s keep the skater
            // active until 8 s; from then on, with no other runner, this returns the revision.
            var hasActiveRunner = _lastRunningTime.Values.Any(time => 
                _timeProvider.GetElapsedTime(time) < RunningTimeTimeout);
            return hasActiveRunner ? null : _raceActivityRevision;
        }
    }

    private void OnAppContextChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(IScoreboardAppContext.ApplicationClock))
        {
            ObserveApplicationClock();
        }
    }

    private void ObserveApplicationClock()
    {
        // The same clock raising PropertyChanged again must not reset state or subscribe a second
        // time.
        if (ReferenceEquals(_applicationClock, _appContext.ApplicationClock))
        {
            return;
        }

        if (_applicationClock is not null)
        {
            _applicationClock.OnReceiveRunningTime -= OnReceiveRunningTime;
        }

        _applicationClock = _appContext.ApplicationClock;
        // State from the previous clock does not carry over, and the revision bump tells callers
        // that anything seen before is stale.
        _timingCompetitionId = null;
        _lastRunningTime.Clear();
        _raceActivityRevision++;
        if (_applicationClock is not null)
        {
            _applicationClock.OnReceiveRunningTime += OnReceiveRunningTime;
        }
    }

    private void OnReceiveRunningTime(object? sender, ScgRunningTimeEventArgs e)
    {
        // Events still arriving from a clock that has since been replaced are ignored, as are
        // events with no message.
        if (!ReferenceEquals(sender, _applicationClock) || e.RunningTimeMessage is not { } message)
        {
            return;
        }

        // A new competition on the clock clears all skaters without a revision bump; the next
        // Running message then finds no entry and bumps it.
        if (_timingCompetitionId != message.CompetitionId)
        {
            _timingCompetitionId = message.CompetitionId;
            _lastRunningTime.Clear();
        }

        if (message.Status == ScgRunningTimeStatus.Running)
        {
            var timestamp = _timeProvider.GetTimestamp();
            // A skater seen for the first time, or seen again after a gap of 6 s or more, counts
            // as a new race start; Running at 0 s and then at 7 s bumps the revision at both.
            if (!_lastRunningTime.TryGetValue(message.Cnr, out var lastSeen) ||
                _timeProvider.GetElapsedTime(lastSeen, timestamp) >= RunningTimeTimeout)
            {
                _raceActivityRevision++;
            }

            _lastRunningTime[message.Cnr] = timestamp;
        }
        else
        {
            // Any non-Running status takes the skater off the ice at once, without waiting for the
            // timeout.
            _lastRunningTime.Remove(message.Cnr);
        }
    }
    
    /// <summary>
    /// A skater with no Running message for this long counts as no longer running.
    /// </summary>
    private static readonly TimeSpan RunningTimeTimeout = TimeSpan.FromSeconds(6);

    public ScoreboardLayout Layout
    {
        get => _layout;
        set
        {
            // Changing the layout resets both page sizes to that layout's defaults before the save
            // event fires.
            SetProperty(ref _layout, value);
            SetPageDefaults();
            OnSave?.Invoke(this, new EventArgs());
        }
    }

    public int Left
    {
        get => _left;
        set
        {
            // An unchanged value does not raise a save.
            if (value != Left)
            {
                SetProperty(ref _left, value);
                OnSave?.Invoke(this, new EventArgs());
            }
        }
    }

    public int Top
    {
        get => _top;
        set
        {
            if (value != Top)
            {
                SetProperty(ref _top, value);
                OnSave?.Invoke(this, new EventArgs());
            }
        }
    }

    public int Width
    {
        get => _width;
        set
        {
            if (value != Width)
            {
                SetProperty(ref _width, value);
                OnSave?.Invoke(this, new EventArgs());
            }
        }
    }

    public int Height
    {
        get => _height;
        set
        {
            SetProperty(ref _height, value);
            OnSave?.Invoke(this, new EventArgs());
        }
    }

    public int PaddingTop
    {
        get => _paddingTop;
        // The callback runs only when the value changed; Padding is a computed Thickness, so its
        // binding has to be refreshed by hand.
        set => SetProperty(ref _paddingTop, value, () =>
        {
            RaisePropertyChanged(nameof(Padding));
            OnSave?.Invoke(this, new EventArgs());
        });
    }

    public int PaddingBottom
    {
        get => _paddingBottom;
        set => SetProperty(ref _paddingBottom, value, () =>
        {
            RaisePropertyChanged(nameof(Padding));
            OnSave?.Invoke(this, new EventArgs());
        });
    }

    public int PaddingRight
    {
        get => _paddingRight;
        set => SetProperty(ref _paddingRight, value, () =>
        {
            RaisePropertyChanged(nameof(Padding));
            OnSave?.Invoke(this, new EventArgs());
        });
    }

    public int PaddingLeft
    {
        get => _paddingLeft;
        set => SetProperty(ref _paddingLeft, value, () =>
        {
            RaisePropertyChanged(nameof(Padding));
            OnSave?.Invoke(this, new EventArgs());
        });
    }

    public Thickness Padding
    {
        get => new (PaddingLeft, PaddingTop, PaddingRight, PaddingBottom);
    }

    public bool FullScreen
    {
        get => _fullScreen;
        set => SetProperty(ref _fullScreen, value);
    }

    public int ResultPageSize
    {
        get => _resultPageSize;
        set
        {
            // Values below 1 are raised to 1, so 0 or a negative size gives a page of one.
            SetProperty(ref _resultPageSize, Math.Max(1,value));
            OnSave?.Invoke(this, new EventArgs());
        }
    }

    public int DrawPageSize
    {
        get => _drawPageSize;
        set
        {
            SetProperty(ref _drawPageSize, Math.Max(1, value));
            OnSave?.Invoke(this, new EventArgs());
        }
    }

    public void ShowScreen(SceneNames scene)
    {
        switch (scene)
        {
            // Clear passes no view model, so ActiveSceneViewModel becomes null.
            case SceneNames.Clear:
                ClearScreen();
                break;
            case SceneNames.Timing:
                ShowTiming();
                break;
            case SceneNames.LapBoard:
                ShowLapBoard();
                break;
            case SceneNames.Countdown:
                ShowCountdown();
                break;
            case SceneNames.Results:
                ShowResults();
                break;
            case SceneNames.Draw:
                ShowDraw();
                break;
            case SceneNames.CompetitionInfo:
                ShowCompetitionInfo();
                break;
            case SceneNames.EventInfo:
                ShowEventInfo();
                break;
            case SceneNames.Schedule:
                ShowSchedule();
                break;
            case SceneNames.Championship:
                ShowChampionship();
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(scene), scene, null);
        }
    }

    public ViewModel? ActiveSceneViewModel => _activeScoreboardSceneVm;

    public SceneNames ActiveScene
    {
        get => _activeScene;
        private set => SetProperty(ref _activeScene, value);
    }

    /// <summary>
    /// The key names match the property names Deserialize reads through nameof, so the two lists
    /// must change together. FullScreen is not stored.
    /// </summary>
    public JToken Serialize()
    {
        var json =
            new JObject(
                new JProperty("Type", nameof(ScoreboardViewModel)),
                new JProperty("Properties",
                    new JObject(
                        new JProperty("Layout", Layout),
                        new JProperty("Left", Left),
                        new JProperty("Top", Top),
                        new JProperty("Height", Height),
                        new JProperty("Width", Width),
                        new JProperty("DrawPageSize", DrawPageSize),
                        new JProperty("ResultPageSize", ResultPageSize),
                        new JProperty("PaddingTop", PaddingTop),
                        new JProperty("PaddingBottom", PaddingBottom),
                        new JProperty("PaddingLeft", PaddingLeft),
                        new JProperty("PaddingRight", PaddingRight)
                    )
                )
            );

        return json;
    }

    public event EventHandler? OnSave;



    public void Dispose()
    {
        // Unhooks from the app context and the clock so this instance stops receiving their
        // events, then disposes the scene view model still on screen.
        _appContext.PropertyChanged -= OnAppContextChanged;
        if (_applicationClock is not null)
        {
            _applicationClock.OnReceiveRunningTime -= OnReceiveRunningTime;
            _applicationClock = null;
        }

        if (_activeScoreboardSceneVm is IDisposable disposable) disposable.Dispose();
    }

    private void SetPageDefaults()
    {
        // Layouts not listed here keep the current page sizes.
        switch (Layout)
        {
            case ScoreboardLayout.Normal:
            {
                DrawPageSize = 4;
                ResultPageSize = 8;
                break;
            }

            case ScoreboardLayout.Small:
            {
                DrawPageSize = 1;
                ResultPageSize = 3;
                break;
            }
            case ScoreboardLayout.Compact:
            {
                DrawPageSize = 3;
                ResultPageSize = 6;
                break;
            }
        }
    }

    public void SetActiveScreen(System.Windows.Forms.Screen screen)
    {
        // The WPF DPI transform comes from the active window; with no active window or no
        // composition target the scale stays 1.
        var wnd = System.Windows.Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);
        var source = wnd is null ? null : PresentationSource.FromVisual(wnd);
        var scaleX = 1d;
        var scaleY = 1d;
        var compositionTarget = source?.CompositionTarget;
        if (compositionTarget is not null)
        {
            scaleX = compositionTarget.TransformFromDevice.M11;
            scaleY = compositionTarget.TransformFromDevice.M22;
        }

        // Working-area pixels are converted to device-independent units; at 150% scaling M11 is
        // about 0.667, so a 1920 pixel width becomes 1280. These setters raise OnSave at least
        // whenever the value changes.
        Top = (int)(screen.WorkingArea.Top * scaleY);
        Left = (int)(screen.WorkingArea.Left * scaleX);
        Width = (int)(screen.WorkingArea.Width * scaleX);
        Height = (int)(screen.WorkingArea.Height * scaleY);
    }

    private void ShowTiming()
    {
        // Timing, countdown and the info scenes get a fresh view model on every call, and
        // OnChangeScene disposes the one they replace even when it was the same scene.
        OnChangeScene(new ChangeSceneEventArgs(SceneNames.Timing, new TimingViewModel(_appContext)));
    }

    private void ShowLapBoard()
    {
        // A lap board already on screen is refreshed in place instead of being replaced.
        if (_activeScoreboardSceneVm is LapBoardViewModel lapBoardViewModel)
        {
            lapBoardViewModel.RefreshAsync();
            return;
        }

        OnChangeScene(new ChangeSceneEventArgs(SceneNames.LapBoard, new LapBoardViewModel(_appContext)));
    }

    private void ShowCountdown()
    {
        OnChangeScene(new ChangeSceneEventArgs(SceneNames.Countdown, new CountdownViewModel(_appContext)));
    }

    private void ShowDraw()
    {
        // Draw, results, championship and schedule scenes page forward when repeated: the first
        // call creates the view model, and later calls move it to its next page.
        if (_activeScoreboardSceneVm is not DrawViewModel viewModel)
        {
            OnChangeScene(new ChangeSceneEventArgs(SceneNames.Draw, new DrawViewModel(_appContext)));
        }
        else
        {
            viewModel.NextPage();
        }
    }

    private void ShowResults()
    {
        if (_activeScoreboardSceneVm is not ResultsViewModel viewModel)
        {
            OnChangeScene(new ChangeSceneEventArgs(SceneNames.Results, new ResultsViewModel(_appContext)));
        }
        else
        {
            viewModel.NextPage();
        }
    }

    private void ShowChampionship()
    {
        if (_activeScoreboardSceneVm is not ChampionshipViewModel viewModel)
        {
            OnChangeScene(new ChangeSceneEventArgs(SceneNames.Championship, new ChampionshipViewModel(_appContext)));
        }
        else
        {
            viewModel.NextPage();
        }
    }

    private void ShowSchedule()
    {
        if (_activeScoreboardSceneVm is not ScheduleViewModel viewModel)
        {
            OnChangeScene(new ChangeSceneEventArgs(SceneNames.Schedule, new ScheduleViewModel(_appContext)));
        }
        else
        {
            viewModel.NextPage();
        }
    }

    private void ShowCompetitionInfo()
    {
        OnChangeScene(new ChangeSceneEventArgs(SceneNames.CompetitionInfo, new CompetitionInfoViewModel(_appContext)));
    }

    private void ShowEventInfo()
    {
        OnChangeScene(new ChangeSceneEventArgs(SceneNames.EventInfo, new EventInfoViewModel(_appContext)));
    }

    private void ClearScreen()
    {
        OnChangeScene(new ChangeSceneEventArgs(SceneNames.Clear, null));
    }

    public event EventHandler<ChangeSceneEventArgs>? ChangeScene;

    private int _drawPageSize = 6;
    private bool _fullScreen;
    private int _height;
    private ScoreboardLayout _layout;
    private int _left;
    private int _top;
    private int _width;
    private int _resultPageSize = 8;
    private int _paddingTop;
    private int _paddingLeft;
    private int _paddingRight;
    private int _paddingBottom;

    protected virtual void OnChangeScene(ChangeSceneEventArgs e)
    {
        // The previous model is kept so it can be disposed after the switch; the finally block
        // disposes it even if a ChangeScene handler throws, and the new model is already in place
        // by then.
        var previousVm = _activeScoreboardSceneVm;
        // The field is set directly, so the ActiveScene change is announced once below, after the
        // handlers have run.
        _activeScene = e.SceneName;
        _activeScoreboardSceneVm = e.ViewModel;
        try
        {
            ChangeScene?.Invoke(this, e);
            RaisePropertyChanged(nameof(ActiveScene));
            RaisePropertyChanged(nameof(ActiveSceneViewModel));
        }
        finally
        {
            (previousVm as IDisposable)?.Dispose();
        }
    }

    private FenraTor.Port.Abstract.IApplicationClock? _applicationClock;
    /// <summary>
    /// Competition id from the last running time message; null until the first one arrives and
    /// after each clock change.
    /// </summary>
    private int? _timingCompetitionId;
    private SceneNames _activeScene;
    private ViewModel? _activeScoreboardSceneVm;

    public static ScoreboardViewModel Deserialize(IScoreboardAppContext appContext, JToken? properties)
    {
        // Without stored properties the result is a default view model with no saved placement.
        if (properties is null)
        {
            return new ScoreboardViewModel(appContext);
        }

        // Layout comes first in the initializer, so its page size defaults are applied and then
        // overwritten by the stored or fallback sizes below. Left, Top, Width and Height have no
        // fallback, while missing padding keys give 0, DrawPageSize 4 and ResultPageSize 8. OnSave
        // has no handlers yet, so these setter saves reach nobody.
        var viewModel = new ScoreboardViewModel(appContext)
        {
            Layout = properties[nameof(Layout)]?.ToObject<ScoreboardLayout>() ?? ScoreboardLayout.Normal,
            Left = (int)properties[nameof(Left)]!,
            Top = (int)properties[nameof(Top)]!,
            Width = (int)properties[nameof(Width)]!,
            Height = (int)properties[nameof(Height)]!,
            PaddingTop = properties[nameof(PaddingTop)]?.ToObject<int>() ?? 0,
            PaddingBottom = properties[nameof(PaddingBottom)]?.ToObject<int>() ?? 0,
            PaddingLeft = properties[nameof(PaddingLeft)]?.ToObject<int>() ?? 0,
            PaddingRight = properties[nameof(PaddingRight)]?.ToObject<int>() ?? 0,
            DrawPageSize = properties[nameof(DrawPageSize)]?.ToObject<int>() ?? 4,
            ResultPageSize = properties[nameof(ResultPageSize)]?.ToObject<int>() ?? 8
        };
        
        return viewModel;
    }
}

/// <summary>
/// Carries the scene to show and its view model, which is null for the Clear scene.
/// </summary>
public class ChangeSceneEventArgs : EventArgs
{
    public ChangeSceneEventArgs(SceneNames sceneName, ViewModel? viewModel)
    {
        SceneName = sceneName;
        ViewModel = viewModel;
    }
    
    public SceneNames SceneName { get; }
    public ViewModel? ViewModel { get; }
}
