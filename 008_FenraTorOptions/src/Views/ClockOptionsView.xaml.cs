/*
 * Code-behind for an options page that loads its XAML and binds to the injected view model; sort
 * hint "02" orders it among the hinted region views.
 */
using System.Windows.Controls;
using Prism.Regions;
using FenraTor.Options.ViewModels;

namespace FenraTor.Options.Views;

[ViewSortHint("02")]
public partial class ClockOptionsView : UserControl
{
    public ClockOptionsView(ClockOptionsViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
