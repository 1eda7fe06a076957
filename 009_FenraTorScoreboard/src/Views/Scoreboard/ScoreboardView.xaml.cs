/*
 * Hosts the scoreboard window and swaps its displayed scene. A view model passed to the
 * constructor becomes the DataContext, and its ChangeScene event is handled. Each event reads the
 * view model's current Layout and calls SetActiveScene, which replaces MainViewBox's child with a
 * new view built for the scene and layout.
 */
using System;
using System.Windows;
using FenraTor.Infrastructure;
using FenraTor.Scoreboard.Services;
using FenraTor.Scoreboard.ViewModels.Scoreboard;
using FenraTor.Scoreboard.Views.Scoreboard.Compact;
using FenraTor.Scoreboard.Views.Scoreboard.Normal;
using FenraTor.Scoreboard.Views.Scoreboard.Small;
using SceneNames = FenraTor.Scoreboard.Interfaces.SceneNames;

namespace FenraTor.Scoreboard.Views.Scoreboard;

public partial class ScoreboardView : Window
{
    public ScoreboardView()
    {
        InitializeComponent();
        // Set after InitializeComponent so the shared condensed font is the window's inherited
        // default.
        FontFamily = ScoreboardAppContext.UbuntuCondensedUri;
    }

    /// <summary>
    /// Only this constructor subscribes to ChangeScene; a window made with the parameterless one
    /// never changes scene on its own.
    /// </summary>
    public ScoreboardView(ScoreboardViewModel viewModel) : this()
    {
        ViewModel = viewModel;
        ViewModel.ChangeScene += ViewModelOnChangeScene;
    }

    public ScoreboardViewModel ViewModel {
        // Throws InvalidCastException if DataContext holds another type; returns null when it is
        // unset.
        get => (ScoreboardViewModel)DataContext;
        set => DataContext = value;
    }

    private void ViewModelOnChangeScene(object? sender, ChangeSceneEventArgs e)
    {
        // Layout is read at the time of each event, so a layout change shows up on the next scene
        // change.
        SetActiveScene(MainViewBox, ViewModel.Layout, e.SceneName, e.ViewModel);
    }

    /// <summary>
    /// Public and static so any Viewbox can be filled the same way. Each call builds a fresh view
    /// and replaces the child, discarding the old one. The view model is cast to the type the scene
    /// expects: a mismatched type throws InvalidCastException, while null passes through to the
    /// view's constructor.
    /// </summary>
    public static void SetActiveScene(System.Windows.Controls.Viewbox viewbox, ScoreboardLayout layout, SceneNames sceneName, ViewModel? viewModel)
    {
        switch (sceneName)
        {
            case SceneNames.Clear:
                // Clear removes the scene, leaving the Viewbox empty.
                viewbox.Child = null;
                break;
            case SceneNames.Timing:
                switch (layout)
                {
                    case ScoreboardLayout.Normal:
                        viewbox.Child = new Normal.TimingView((TimingViewModel)viewModel!);
                        break;
                    case ScoreboardLayout.Compact:
                        viewbox.Child = new Compact.TimingView((TimingViewModel)viewModel!);
                        break;
                    case ScoreboardLayout.Small:
                        viewbox.Child = new Small.TimingView((TimingViewModel)viewModel!);
                        break;
                    // Layouts not listed fall back to Normal here and in the other layout
                    // switches.
                    default:
                        viewbox.Child = new Normal.TimingView((TimingViewModel)viewModel!);
                        break;
                }
                break;
            case SceneNames.LapBoard:
                // The lap board has only a Normal view, whatever the layout.
                viewbox.Child = new Normal.LapBoardView((LapBoardViewModel)viewModel!);
                break;
            case SceneNames.Countdown:
                // The countdown has only a Small view, whatever the layout.
                viewbox.Child = new Small.CountdownView((CountdownViewModel)viewModel!);
                break;
            case SceneNames.Results:
                switch (layout)
                {
                    case ScoreboardLayout.Normal:
                        viewbox.Child = new Normal.ResultsView((ResultsViewModel)viewModel!);
                        break;
                    case ScoreboardLayout.Compact:
                        viewbox.Child = new Compact.ResultsView((ResultsViewModel)viewModel!);
                        break;
                    case ScoreboardLayout.Small:
                        viewbox.Child = new Small.ResultsView((ResultsViewModel)viewModel!);
                        break;
                    default:
                        viewbox.Child = new Normal.ResultsView((ResultsViewModel)viewModel!);
                        break;
                }
                break;
            case SceneNames.Draw:
                switch (layout)
                {
                    case ScoreboardLayout.Normal:
                        viewbox.Child = new Normal.DrawView((DrawViewModel)viewModel!);
                        break;
                    case ScoreboardLayout.Compact:
                        viewbox.Child = new Compact.DrawView((DrawViewModel)viewModel!);
                        break;
                    case ScoreboardLayout.Small:
                        viewbox.Child = new Small.DrawView((DrawViewModel)viewModel!);
                        break;
                    default:
                        viewbox.Child = new Normal.DrawView((DrawViewModel)viewModel!);
                        break;
                }
                break;
            case SceneNames.CompetitionInfo:
                switch (layout)
                {
                    case ScoreboardLayout.Normal:
                        viewbox.Child = new Normal.CompetitionInfoView((CompetitionInfoViewModel)viewModel!);
                        break;
                    case ScoreboardLayout.Compact:
                        viewbox.Child = new Compact.CompetitionInfoView((CompetitionInfoViewModel)viewModel!);
                        break;
                    // No Small competition info view exists, so Small falls through to Normal.
                    default:
                        viewbox.Child = new Normal.CompetitionInfoView((CompetitionInfoViewModel)viewModel!);
                        break;
                }
                break;
            case SceneNames.EventInfo:
                switch (layout)
                {
                    case ScoreboardLayout.Normal:
                        viewbox.Child = new Normal.EventInfoView((EventInfoViewModel)viewModel!);
                        break;
                    case ScoreboardLayout.Compact:
                        viewbox.Child = new Compact.EventInfoView((EventInfoViewModel)viewModel!);
                        break;
                    // Same as competition info: Small and unknown layouts use Normal.
                    default:
                        viewbox.Child = new Normal.EventInfoView((EventInfoViewModel)viewModel!);
                        break;
                }
                break;
            case SceneNames.Schedule:
                // Only Compact has its own schedule view; Small and every other layout get Normal.
                if (layout == ScoreboardLayout.Compact)
                {
                    viewbox.Child = new Compact.ScheduleView((ScheduleViewModel)viewModel!);
                }
                else
                {
                    viewbox.Child = new Normal.ScheduleView((ScheduleViewModel)viewModel!);
                }
                break;
            case SceneNames.Championship:
                // Championship follows the schedule rule: Compact or else Normal.
                if (layout == ScoreboardLayout.Compact)
                {
                    viewbox.Child = new Compact.ChampionshipView((ChampionshipViewModel)viewModel!);
                }
                else
                {
                    viewbox.Child = new Normal.ChampionshipView((ChampionshipViewModel)viewModel!);
                }
                break;
            default:
                // A scene value with no case here fails loudly instead of leaving the old scene
                // shown.
                throw new ArgumentOutOfRangeException();
        }
    }
}
