/*
 * Code-behind of the team start list grid. Once a TeamDrawListViewModel arrives as DataContext, it
 * sets the armband choices and the grid's row validation from that view model. It also hands new
 * rows, committed edits, Delete presses and each team picker's item list to the view model.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FenraTor.Dialog.Modules.CompetitionModule.ValidationRules;
using FenraTor.Dialog.Modules.CompetitionModule.ViewModels;

namespace FenraTor.Dialog.Modules.CompetitionModule.Views;

/// <summary>
/// Start list of a team competition; the view model arrives as DataContext from
/// SelectCompetitionDrawView.
/// </summary>
public partial class TeamDrawListView : UserControl
{
    public TeamDrawListView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            if (ViewModel is null) return;
            ArmbandColumn.ItemsSource = ViewModel.ArmbandChoices;
            // Cleared first, so a new DataContext does not keep a rule tied to the previous view
            // model's competitors and results.
            DrawGrid.RowValidationRules.Clear();
            DrawGrid.RowValidationRules.Add(new TeamDrawInputValidationRule(ViewModel.Competitors, ViewModel.Results));
        };
    }

    private TeamDrawListViewModel ViewModel => DataContext as TeamDrawListViewModel;

    private void DrawGrid_InitializingNewItem(object sender, InitializingNewItemEventArgs e)
    {
        if (e.NewItem is not EditableTeamResult result) return;
        ViewModel.InitializeResult(result);
        result.IsValid = true;
    }

    private void DrawGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
        // Only a committed edit marks the draw changed.
        if (e.EditAction == DataGridEditAction.Commit) ViewModel?.SetDrawChanged();
    }

    private void DrawGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Delete inside a cell's TextBox edits text. Otherwise the selected rows go to DeleteDraw,
        // and Handled keeps the grid's own Delete handling from running as well.
        if (e.Key != Key.Delete || Keyboard.FocusedElement is TextBox) return;
        ViewModel?.DeleteDraw(DrawGrid.SelectedItems.OfType<EditableTeamResult>().ToList());
        e.Handled = true;
    }

    private void TeamBox_Loaded(object sender, RoutedEventArgs e)
    {
        var box = (ComboBox)sender;
        // Each team picker gets the collection the view model builds for its own row.
        if (box.DataContext is EditableTeamResult row) box.ItemsSource = ViewModel?.GetTeamCollection(row);
    }
}
