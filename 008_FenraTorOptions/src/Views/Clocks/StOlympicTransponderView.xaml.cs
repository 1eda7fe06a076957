/*
 * Either constructor loads the XAML layout, and the one taking a view model also binds that model
 * as the data context.
 */
namespace FenraTor.Options.Views.Clocks;
using FenraTor.Options.ViewModels.Clocks;
using System.Windows.Controls;

public partial class StOlympicTransponderView : UserControl
{
    public StOlympicTransponderView() 
    {
        InitializeComponent();
    }
    public StOlympicTransponderView(StOlympicTransponderViewModel viewModel) : this()
    {
        DataContext = viewModel;
    }
}
