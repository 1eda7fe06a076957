/*
 * Hosts the competition copy screen: it builds the XAML content, then sets the injected view model
 * as the data context for its bindings.
 */
using System.Windows.Controls;
using FenraTor.Dialog.Modules.EventModule.ViewModels;

namespace FenraTor.Dialog.Modules.EventModule.Views
{
    /// <summary>
    ///     Interaction logic for CompetitionCopyView.xaml
    /// </summary>
    public partial class CompetitionCopyView : UserControl
    {
        public CompetitionCopyView(CompetitionCopyViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
