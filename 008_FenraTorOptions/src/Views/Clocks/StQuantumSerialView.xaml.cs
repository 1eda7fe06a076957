/*
 * Loads its XAML, binds the given view model and lets that model validate each row of the inputs
 * grid.
 */
namespace FenraTor.Options.Views.Clocks;
using FenraTor.Options.ViewModels.Clocks;
using System.Windows.Controls;

public partial class StQuantumSerialView : UserControl
{
    public StQuantumSerialView()
    {
        InitializeComponent();
    }
    
    public StQuantumSerialView(StQuantumSerialViewModel viewModel) : this()
    {
        DataContext = viewModel;
        InputsGrid.RowValidationRules.Add(viewModel.GetValidationRule());
    }
}
