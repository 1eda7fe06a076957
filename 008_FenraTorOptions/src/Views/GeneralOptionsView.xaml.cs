/*
 * Code-behind for an options page that loads its XAML and binds to the injected view model; sort
 * hint "01" orders it among the hinted region views.
 */
using System.Windows.Controls;
using Prism.Regions;
using FenraTor.Options.ViewModels;

namespace FenraTor.Options.Views;

[ViewSortHint("01")]
public partial class GeneralOptionsView : UserControl
{
    public GeneralOptionsView(GeneralOptionsViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
