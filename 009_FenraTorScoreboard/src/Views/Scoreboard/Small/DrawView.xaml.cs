/*
 * Draw view for the Small layout, with the shared condensed font and an optional DrawViewModel as
 * DataContext.
 */
using System.Windows.Controls;
using FenraTor.Scoreboard.Services;
using FenraTor.Scoreboard.ViewModels.Scoreboard;

namespace FenraTor.Scoreboard.Views.Scoreboard.Small;

public partial class DrawView : UserControl
{
    public DrawView()
    {
        InitializeComponent();
        FontFamily = ScoreboardAppContext.UbuntuCondensedUri;
    }

    public DrawView(DrawViewModel viewModel) : this()
    {
        DataContext = viewModel;
    }
}
