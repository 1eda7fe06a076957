/*
 * Code-behind for the competitor grid. It adds the view model's row validation rule to the grid
 * and focuses the text part of auto-complete cells as they load. It commits edits on Enter and
 * lets the view model set up each new competitor row.
 */
using DotNetKit.Windows.Controls;
using FenraTor.Dialog.Modules.EventModule.ViewModels;
using FenraTor.Infrastructure.Interfaces;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace FenraTor.Dialog.Modules.EventModule.Views
{
    /// <summary>
    ///     Interaction logic for CompetitorListView.xaml
    /// </summary>
    public partial class CompetitorListView : UserControl, IView
    {
        public CompetitorListView(CompetitorListViewModel viewModel)
        {
            DataContext = viewModel;
            InitializeComponent();
            // Must come after InitializeComponent, which creates CompetitorGrid. The rule then
            // checks each row as a whole when the row is committed.
            CompetitorGrid.RowValidationRules.Add(viewModel.GetCompetitorValidationRule());
        }

        public CompetitorListViewModel ViewModel => (CompetitorListViewModel)DataContext;

        public string Title => string.Empty;

        private void AutoCompleteBox_Loaded(object sender, RoutedEventArgs e)
        {
            // Focusing the template's editable text box lets typing start at once. If the template
            // lacks that part, nothing is focused.
            var comboBox = (AutoCompleteComboBox)sender;
            (comboBox.Template.FindName("PART_EditableTextBox", comboBox) as TextBox)?.Focus();
        }

        private void AutoCompleteBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                CompetitorGrid.CommitEdit();
            }
        }

        private void CompetitorGrid_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter outside an auto-complete box commits the whole row.
            if (e.Key == Key.Enter)
            {
                CompetitorGrid.CommitEdit(DataGridEditingUnit.Row, true);
            }
        }

        private void DataGrid_InitializingNewItem(object sender, InitializingNewItemEventArgs e)
        {
            // New items of any other type are left as the grid created them.
            if (e.NewItem is EditableIndividualCompetitor competitor)
                ViewModel.InitializeCompetitor(competitor);
        }
    }
}
