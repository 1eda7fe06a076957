/*
 * Code-behind that binds the injected view model and can commit pending grid edits before the
 * bottom buttons act.
 */
using FenraTor.Dialog.Modules.CompetitionModule.ViewModels;
using System.Windows.Controls;
using System.Windows.Input;

namespace FenraTor.Dialog.Modules.CompetitionModule.Views
{
    public partial class ResultEditorView : UserControl
    {
        public ResultEditorView(ResultEditorViewModel viewModel)
        {
            this.InitializeComponent();
            DataContext = viewModel;
        }

        /// <summary>下部のボタンに進むとき、編集中セルも値を反映させる</summary>
        private void CommitEdits(object sender, MouseButtonEventArgs e)
        {
            // The cell is committed before its row so the typed value reaches the bound item
            // first; both grids get the same treatment.
            SourceResultsGrid.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);
            SourceResultsGrid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);
            SourceLapsGrid.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);
            SourceLapsGrid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);
        }
    }
}
