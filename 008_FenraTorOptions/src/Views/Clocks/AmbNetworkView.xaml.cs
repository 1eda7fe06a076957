/*
 * The view-model constructor chains to the parameterless one, loading the XAML before setting the
 * data context.
 */
using System.Windows.Controls;

using FenraTor.Options.ViewModels.Clocks;

namespace FenraTor.Options.Views.Clocks;

public partial class AmbNetworkView
{
    public AmbNetworkView() => InitializeComponent();

    public AmbNetworkView(AmbNetworkViewModel viewModel) : this() => DataContext = viewModel;
}
