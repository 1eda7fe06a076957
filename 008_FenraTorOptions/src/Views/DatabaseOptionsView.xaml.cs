/*
 * Code-behind for an options page that loads its XAML and binds to the injected view model; sort
 * hint "03" orders it among the hinted region views in the region.
 */
using System.Windows.Controls;
using Prism.Regions;
using FenraTor.Options.ViewModels;

namespace FenraTor.Options.Views;

[ViewSortHint("03")]
public partial class DatabaseOptionsView : UserControl
{
    public DatabaseOptionsView(DatabaseOptionsViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
