/*
 * Settings view code-behind in which the view-model constructor first runs the parameterless one
 * to build the XAML layout, then binds the view model.
 */
namespace FenraTor.Options.Views.Clocks;
using FenraTor.Options.ViewModels.Clocks;
using System.Windows.Controls;

public partial class FenraTorTransponderServerView : UserControl
{
    public FenraTorTransponderServerView()
    {
        InitializeComponent();
    }
    public FenraTorTransponderServerView(FenraTorTransponderServerViewModel viewModel) : this()
    {
        DataContext = viewModel;
    }
}
