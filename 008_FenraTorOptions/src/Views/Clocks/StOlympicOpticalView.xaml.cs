/*
 * Settings view that builds its XAML layout, binds the given view model and adds that model's row
 * validation rule to its inputs grid.
 */
namespace FenraTor.Options.Views.Clocks;
using FenraTor.Options.ViewModels.Clocks;
using System.Windows.Controls;


public partial class StOlympicOpticalView : UserControl
{
    public StOlympicOpticalView()
    {
        InitializeComponent();
    }
    public StOlympicOpticalView(StOlympicOpticalViewModel viewModel) : this()
    {
        DataContext = viewModel;
        InputsGrid.RowValidationRules.Add(viewModel.GetValidationRule());
    }
}
