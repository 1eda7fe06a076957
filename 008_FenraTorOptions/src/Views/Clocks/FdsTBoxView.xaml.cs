/*
 * Loads the T-Box settings view, binds its view model and adds that model's validation rule to the
 * inputs grid rows.
 */
using System.Windows.Controls;

using FenraTor.Options.ViewModels.Clocks;

namespace FenraTor.Options.Views.Clocks;

public partial class FdsTBoxView
{
    public FdsTBoxView(FdsTBoxViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        InputsGrid.RowValidationRules.Add(viewModel.GetValidationRule());
    }
}
