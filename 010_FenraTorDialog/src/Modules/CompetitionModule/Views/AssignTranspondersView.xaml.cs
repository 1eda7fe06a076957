using System.Windows.Controls;
using System.Windows.Data;
using FenraTor.Dialog.Modules.CompetitionModule.ValidationRules;
using FenraTor.Dialog.Modules.CompetitionModule.ViewModels;

namespace FenraTor.Dialog.Modules.CompetitionModule.Views;

/// <summary>
/// Transponder assignment of the selected competition. The transponder id cell is checked by
/// AssignTransponderValidationRule against the view model's competitors, transponders and rows.
/// </summary>
public partial class AssignTranspondersView : UserControl
{
    public AssignTranspondersView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            if (DataContext is not AssignTranspondersViewModel viewModel) return;
            var binding = new Binding(nameof(EditableTransponderAssignment.TransponderId)) { ValidatesOnExceptions = true };
            // The rule reads the row from the binding expression, so it runs once the value is in the row.
            binding.ValidationRules.Add(new AssignTransponderValidationRule
            {
                AvailableCompetitors = new CollectionViewSource { Source = viewModel.Competitors },
                AvailableTransponders = new CollectionViewSource { Source = viewModel.Transponders },
                EditableAssignments = new CollectionViewSource { Source = viewModel.Assignments },
                ValidationStep = ValidationStep.UpdatedValue
            });
            TransponderColumn.Binding = binding;
        };
    }

    private void AssignmentGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
        if (e.EditAction == DataGridEditAction.Commit) (DataContext as AssignTranspondersViewModel)?.SetChanged();
    }
}
