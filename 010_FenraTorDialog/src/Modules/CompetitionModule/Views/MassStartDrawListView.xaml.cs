/*
 * Code-behind of the mass start grid. Once a MassStartDrawListViewModel arrives as DataContext, it
 * builds the grid's row validation from that view model's competitors and results. It also hands
 * new rows, committed edits, Delete presses and each skater picker's item list to the view model.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FenraTor.Dialog.Modules.CompetitionModule.ValidationRules;
using FenraTor.Dialog.Modules.CompetitionModule.ViewModels;

namespace FenraTor.Dialog.Modules.CompetitionModule.Views;

/// <summary>
/// Start list of a mass start; the view model arrives as DataContext from
/// SelectCompetitionDrawView.
/// </summary>
public partial class MassStartDrawListView : UserControl
{
    public MassStartDrawListView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            if (ViewModel is null) return;
            // Cleared first, so switching DataContext never leaves a rule built on the old view
            // model's collections.
            DrawGrid.RowValidationRules.Clear();
            DrawGrid.RowValidationRules.Add(new MassStartDrawInputValidationRule(ViewModel.Competitors, ViewModel.Results));
        };
    }

    private MassStartDrawListViewModel ViewModel => DataContext as MassStartDrawListViewModel;

    private void DrawGrid_InitializingNewItem(object sender, InitializingNewItemEventArgs e)
    {
        if (e.NewItem is not EditableMassStartResult result) return;
        // Here the row is flagged valid before InitializeResult fills it.
        result.IsValid = true;
        ViewModel.InitializeResult(result);
    }

    private void DrawGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
        // A cancelled edit does not mark the draw changed.
        if (e.EditAction == DataGridEditAction.Commit) ViewModel?.SetDrawChanged();
    }

    private void DrawGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Delete typed into a cell's TextBox stays a text edit. Otherwise the selected rows go to
        // DeleteDraw, and Handled stops the grid from deleting them on its own.
        if (e.Key != Key.Delete || Keyboard.FocusedElement is TextBox) return;
        ViewModel?.DeleteDraw(DrawGrid.SelectedItems.OfType<EditableMassStartResult>().ToList());
        e.Handled = true;
    }

    private void SkaterBox_Loaded(object sender, RoutedEventArgs e)
    {
        var box = (ComboBox)sender;
        // Each picker gets the collection the view model builds for its row.
        if (box.DataContext is EditableMassStartResult row) box.ItemsSource = ViewModel?.GetSkaterCollection(row);
    }
}
