/*
 * Code-behind for an options page that loads its XAML and binds to the injected view model; sort
 * hint "04" orders it among the hinted region views.
 */
using System.Windows.Controls;
using Prism.Regions;
using FenraTor.Options.ViewModels;

namespace FenraTor.Options.Views;

[ViewSortHint("04")]
public partial class ApiOptionsView : UserControl
{
    public ApiOptionsView(ApiOptionsViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
