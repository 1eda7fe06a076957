/*
 * Loads its XAML layout, then binds the required view model as the data context; there is no
 * parameterless constructor.
 */
namespace FenraTor.Options.Views.Clocks;
using FenraTor.Options.ViewModels.Clocks;
using System.Windows.Controls;

public partial class VantageTimerView : UserControl
{
    public VantageTimerView(VantageTimerViewModel viewModel) : base()
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
