/*
 * Lap board view for the Normal layout, using the shared condensed font.
 */
using System.Windows.Controls;
using FenraTor.Scoreboard.Services;
using FenraTor.Scoreboard.ViewModels.Scoreboard;

namespace FenraTor.Scoreboard.Views.Scoreboard.Normal;

public partial class LapBoardView : UserControl
{
    public LapBoardView()
    {
        InitializeComponent();
        FontFamily = ScoreboardAppContext.UbuntuCondensedUri;
    }

    /// <summary>
    /// Used by ScoreboardView.SetActiveScene, which passes the scene's view model as the binding
    /// source.
    /// </summary>
    public LapBoardView(LapBoardViewModel viewModel) : this()
    {
        DataContext = viewModel;
    }
}
