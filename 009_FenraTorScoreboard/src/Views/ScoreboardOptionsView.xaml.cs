/*
 * Code-behind for the scoreboard options panel; it only loads its XAML layout.
 */
using System.Windows;
using System.Windows.Controls;
using FenraTor.Scoreboard.ViewModels;

namespace FenraTor.Scoreboard.Views;

/// <summary>
/// Interaction logic for ScoreboardOptionsView.xaml
/// </summary>
public partial class ScoreboardOptionsView : UserControl
{
    public ScoreboardOptionsView()
    {
        InitializeComponent();
    }
}
