/*
 * Code-behind for a clock settings view that loads its XAML and binds to the injected view model.
 */
using System.Windows.Controls;
using FenraTor.Options.ViewModels.Clocks;

namespace FenraTor.Options.Views.Clocks;

public partial class AlgeTdCView : UserControl
{
    public AlgeTdCView(AlgeTdCViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
