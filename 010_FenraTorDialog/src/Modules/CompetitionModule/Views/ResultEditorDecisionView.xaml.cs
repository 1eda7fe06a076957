/*
 * Code-behind that loads the XAML, then uses the injected decision view model as its DataContext.
 */
using FenraTor.Dialog.Modules.CompetitionModule.ViewModels;
using System.Windows.Controls;

namespace FenraTor.Dialog.Modules.CompetitionModule.Views
{
    public partial class ResultEditorDecisionView : UserControl
    {
        public ResultEditorDecisionView(ResultEditorDecisionViewModel viewModel)
        {
            this.InitializeComponent();
            DataContext = viewModel;
        }
    }
}
