/*
 * Either constructor loads the XAML; the second also sets the scoreboard stream view model as data
 * context.
 */
using System.Windows.Controls;

using FenraTor.Options.ViewModels.Clocks;

namespace FenraTor.Options.Views.Clocks;

public partial class LynxScoreboardStreamView
{
    public LynxScoreboardStreamView() => InitializeComponent();
    public LynxScoreboardStreamView(LynxScoreboardStreamViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
