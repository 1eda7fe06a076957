/*
 * Loads the XAML layout, binds the view model, then adds its row validation rule to InputsGrid,
 * which exists only after the layout loads.
 */
namespace FenraTor.Options.Views.Clocks;
using FenraTor.Options.ViewModels.Clocks;
using System.Windows.Controls;

public partial class StQuantumTcpClientView : UserControl
{
    public StQuantumTcpClientView()
    {
        InitializeComponent();
    }
    
    public StQuantumTcpClientView(StQuantumTcpClientViewModel viewModel) : this()
    {
        DataContext = viewModel;
        InputsGrid.RowValidationRules.Add(viewModel.GetValidationRule());
    }
}
