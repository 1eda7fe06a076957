/*
 * Loads the TCP server settings XAML, and the second constructor then sets its view model as data
 * context.
 */
using System.Windows.Controls;

using FenraTor.Options.ViewModels.Clocks;

namespace FenraTor.Options.Views.Clocks;

public partial class PelvaNorTcpServerView
{
    public PelvaNorTcpServerView() => InitializeComponent();
    public PelvaNorTcpServerView(PelvaNorTcpServerViewModel viewModel) : this() => DataContext = viewModel;
}
