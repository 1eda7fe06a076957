/*
 * The view-model constructor loads the XAML through this() and then binds the model as the data
 * context.
 */
namespace FenraTor.Options.Views.Clocks;
using FenraTor.Options.ViewModels.Clocks;
using System.Windows.Controls;

public partial class X2OpticalView : UserControl
{
    public X2OpticalView()
    {
        InitializeComponent();
    }
    public X2OpticalView(X2OpticalViewModel viewModel) : this()
    {
        DataContext = viewModel;
    }
}
