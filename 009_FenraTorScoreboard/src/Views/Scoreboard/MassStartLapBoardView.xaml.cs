/*
 * Code-behind that only loads the control's XAML content.
 */
using System.Windows.Controls;

namespace FenraTor.Scoreboard.Views.Scoreboard;

public partial class MassStartLapBoardView : UserControl
{
    public MassStartLapBoardView()
    {
        InitializeComponent();
    }
}
