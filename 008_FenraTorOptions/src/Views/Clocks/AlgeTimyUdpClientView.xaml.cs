/*
 * Loads the UDP client settings view, binds its view model and adds that model's rule to the
 * inputs grid's row checks.
 */
using System.Windows.Controls;

using FenraTor.Options.ViewModels.Clocks;

namespace FenraTor.Options.Views.Clocks;

public partial class AlgeTimyUdpClientView
{
    public AlgeTimyUdpClientView(AlgeTimyUdpClientViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        InputsGrid.RowValidationRules.Add(viewModel.GetValidationRule());
    }
}
