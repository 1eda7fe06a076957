/*
 * Countdown view for the Small layout; SetActiveScene uses it for every layout and passes it a
 * CountdownViewModel.
 */
using System.Windows.Controls;
using FenraTor.Scoreboard.Services;
using FenraTor.Scoreboard.ViewModels.Scoreboard;

namespace FenraTor.Scoreboard.Views.Scoreboard.Small;

public partial class CountdownView : UserControl
{
    public CountdownView()
    {
        InitializeComponent();
        FontFamily = ScoreboardAppContext.UbuntuCondensedUri;
    }

    public CountdownView(CountdownViewModel viewModel) : this()
    {
        DataContext = viewModel;
    }
}
