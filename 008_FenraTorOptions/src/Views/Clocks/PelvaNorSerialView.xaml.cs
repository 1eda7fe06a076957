/*
 * Loads the serial settings XAML, and the second constructor then sets its view model as data
 * context.
 */
using System.Windows.Controls;

using FenraTor.Options.ViewModels.Clocks;

namespace FenraTor.Options.Views.Clocks;

public partial class PelvaNorSerialView
{
    public PelvaNorSerialView() => InitializeComponent();

    public PelvaNorSerialView(PelvaNorSerialViewModel viewModel) : this() => DataContext = viewModel;
}
