using System.Windows;
using System.Windows.Controls;
using Xceed.Wpf.Toolkit;
using IntegerUpDown = Xceed.Wpf.Toolkit.IntegerUpDown;

namespace FenraTor.RaceController.Views.Dialogs;

/// <summary>
/// Interaction logic for RestartLapDialogView.xaml
/// </summary>
public partial class RestartLapDialogView : UserControl
{
    /// <summary>
    /// Initializes a new instance of the <see cref="RestartLapDialogView"/> class.
    /// </summary>
    public RestartLapDialogView()
    {
        // Sets no DataContext here; it must come from whatever hosts this view.
        this.InitializeComponent();
    }
}
