/*
 * Code-behind for the open-event dialog; the injected view model becomes its binding source.
 */
using System.Windows.Controls;
using FenraTor.Toolbar.ViewModels;

namespace FenraTor.Toolbar.Views
{
    /// <summary>
    /// Interaction logic for OpenEventView.xaml
    /// </summary>
    public partial class OpenEventView : UserControl
    {
        public OpenEventView(OpenEventViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
