/*
 * Loads the database reader view; the view-model constructor chains to it, then sets the data
 * context.
 */
using System.Windows.Controls;

using FenraTor.Options.ViewModels.Clocks;

namespace FenraTor.Options.Views.Clocks;

public partial class ScgDbReaderView
{
    public ScgDbReaderView() => InitializeComponent();

    public ScgDbReaderView(ScgDbReaderViewModel viewModel) : this() => DataContext = viewModel;
}
