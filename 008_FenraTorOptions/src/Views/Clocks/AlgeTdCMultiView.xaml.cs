/*
 * Code-behind for a clock settings view that loads its XAML and then uses the injected view model
 * as its binding context.
 */
using System.Windows.Controls;
using FenraTor.Options.ViewModels.Clocks;

namespace FenraTor.Options.Views.Clocks;

public partial class AlgeTdCMultiView : UserControl
{
    public AlgeTdCMultiView(AlgeTdCMultiViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
