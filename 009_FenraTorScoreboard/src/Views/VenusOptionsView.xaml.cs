using System.Windows.Controls;

namespace FenraTor.Scoreboard.Views;

/// <summary>
/// Interaction logic for VenusOptionsView.xaml
/// </summary>
public partial class VenusOptionsView : UserControl
{
    /// <summary>
    /// Content and bindings are defined in XAML only.
    /// </summary>
    public VenusOptionsView()
    {
        InitializeComponent();
    }
}
