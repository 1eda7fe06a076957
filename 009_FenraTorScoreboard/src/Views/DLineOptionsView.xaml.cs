/*
 * Code-behind for an options panel; it only loads its XAML layout.
 */
using System.Windows.Controls;

namespace FenraTor.Scoreboard.Views;

/// <summary>
/// DLineOptionsView.xaml の相互作用ロジック
/// </summary>
public partial class DLineOptionsView : UserControl
{
    public DLineOptionsView()
    {
        InitializeComponent();
    }
}
