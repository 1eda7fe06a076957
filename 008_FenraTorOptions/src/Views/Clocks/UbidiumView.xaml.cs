/*
 * Settings view code-behind that loads its XAML and, when given a view model, binds it as the data
 * context.
 */
namespace FenraTor.Options.Views.Clocks;
using FenraTor.Options.ViewModels.Clocks;
using System.Windows.Controls;

public partial class UbidiumView : UserControl
{
    public UbidiumView()
    {
        InitializeComponent();
    }
    public UbidiumView(UbidiumViewModel viewModel) : this()
    {
        DataContext = viewModel;
    }
}
