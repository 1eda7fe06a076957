/*
 * Loads the display bus settings view and sets the supplied view model as its data context.
 */
using System.Windows.Controls;

using FenraTor.Options.ViewModels.Clocks;

namespace FenraTor.Options.Views.Clocks;

public partial class SeikoDisplayBusView
{
    public SeikoDisplayBusView(SeikoDisplayBusViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
