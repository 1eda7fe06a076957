/*
 * Loads the serial settings view, binds its view model and adds that model's row validation rule
 * to the inputs grid.
 */
using System.Windows.Controls;

using FenraTor.Options.ViewModels.Clocks;

namespace FenraTor.Options.Views.Clocks;

public partial class AlgeTimySerialView
{
    public AlgeTimySerialView(AlgeTimySerialViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        InputsGrid.RowValidationRules.Add(viewModel.GetValidationRule());
    }
}
