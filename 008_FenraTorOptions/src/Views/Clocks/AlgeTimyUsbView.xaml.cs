/*
 * Loads the USB settings view and binds its view model; the row rule is added after
 * InitializeComponent, which creates InputsGrid.
 */
using System.Windows.Controls;

using FenraTor.Options.ViewModels.Clocks;

namespace FenraTor.Options.Views.Clocks;

public partial class AlgeTimyUsbView
{
    public AlgeTimyUsbView(AlgeTimyUsbViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        InputsGrid.RowValidationRules.Add(viewModel.GetValidationRule());
    }
}
