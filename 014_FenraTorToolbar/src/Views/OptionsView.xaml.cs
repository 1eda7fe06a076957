/*
 * Code-behind for the options dialog; the injected view model becomes its binding source.
 */
using System.Windows.Controls;
using FenraTor.Toolbar.ViewModels;

namespace FenraTor.Toolbar.Views
{
    /// <summary>
    /// Interaction logic for OptionsView.xaml
    /// </summary>
    public partial class OptionsView : UserControl
    {
        public OptionsView(OptionsViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
