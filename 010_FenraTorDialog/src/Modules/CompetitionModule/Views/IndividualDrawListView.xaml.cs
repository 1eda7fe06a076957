/*
 * Code-behind of the individual start list grid. Once an IndividualDrawListViewModel arrives as
 * DataContext, it feeds the armband column and the grid's row validation from that view model. It
 * also hands new rows, committed edits, Delete presses and each skater picker's item list to the
 * view model.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FenraTor.Dialog.Modules.CompetitionModule.ValidationRules;
using FenraTor.Dialog.Modules.CompetitionModule.ViewModels;

namespace FenraTor.Dialog.Modules.CompetitionModule.Views;

/// <summary>
/// Start list of an individual (pairs) competition; the view model arrives as DataContext from
/// SelectCompetitionDrawView.
/// </summary>
public partial class IndividualDrawListView : UserControl
{
    public IndividualDrawListView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            if (ViewModel is null) return;
            ArmbandColumn.ItemsSource = ViewModel.ArmbandChoices;
            // Cleared first, so a later DataContext does not keep a rule built on the previous
            // view model's competitors and results.
            DrawGrid.RowValidationRules.Clear();
            DrawGrid.RowValidationRules.Add(new IndividualDrawInputValidationRule(ViewModel.Competitors, ViewModel.Results));
        };
    }

    private IndividualDrawListViewModel ViewModel => DataContext as IndividualDrawListViewModel;

    private void DrawGrid_InitializingNewItem(object sender, InitializingNewItemEventArgs e)
    {
        if (e.NewItem is not EditableIndividualResult result) return;
        ViewModel.InitializeResult(result);
        result.IsValid = true;
    }

    private void DrawGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
        // Only a commit marks the draw changed; a cancelled edit leaves it as it was.
        if (e.EditAction == DataGridEditAction.Commit) ViewModel?.SetDrawChanged();
    }

    private void DrawGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Delete pressed inside a cell's TextBox stays a text edit. Otherwise every selected row
        // goes to DeleteDraw, and Handled keeps the grid's own Delete handling from also removing
        // rows.
        if (e.Key != Key.Delete || Keyboard.FocusedElement is TextBox) return;
        ViewModel?.DeleteDraw(DrawGrid.SelectedItems.OfType<EditableIndividualResult>().ToList());
        e.Handled = true;
    }

    private void SkaterBox_Loaded(object sender, RoutedEventArgs e)
    {
        var box = (ComboBox)sender;
        // Each skater picker gets the collection the view model builds for its own row.
        if (box.DataContext is EditableIndividualResult row) box.ItemsSource = ViewModel?.GetSkaterCollection(row);
    }
}
