/*
 * Code-behind for a settings view that loads its XAML and then uses the injected view model as its
 * binding context.
 */
using System.Windows.Controls;
using FenraTor.Options.ViewModels;

namespace FenraTor.Options.Views;

public partial class TrackDimensionsView : UserControl
{
    public TrackDimensionsView(TrackDimensionsViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
