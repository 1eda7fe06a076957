/*
 * Builds the competition edit dialog in code on top of the shared entity edit view. It adds one
 * input control per competition field in display order and ends with Save and Cancel buttons. The
 * Division field appears only with a World Cup license, and the elimination settings only for
 * elimination races. The name box has a button that runs the view model's name generator.
 */
using System.Resources;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using DotNetKit.Windows.Controls;
using FenraTor.Dialog.Abstract;
using FenraTor.Dialog.Controls;
using FenraTor.Dialog.Modules.EventModule.ViewModels;
using Xceed.Wpf.Toolkit;

namespace FenraTor.Dialog.Modules.EventModule.Views;

public class CompetitionEditView : EntityEditView
{
    private readonly ResourceManager _rm = new(typeof(Resources.I18N.Strings));

    public CompetitionEditView(CompetitionEditViewModel viewModel)
        : base(viewModel)
    {
        MaxWidth = 800;

        AddControl<IntegerUpDown>("ScheduleNumber");
        AddControl<DateTimeControl>("ScheduleTime");
        AddControl(CreateActionTextBox("Name", viewModel.GenerateName), "Name");
        var distanceControl = AddControl<ComboBox>("Distance");
        // Distance items are shown by their Name property instead of their default string form.
        distanceControl.DisplayMemberPath = "Name";
        AddControl<ComboBox>("Category");
        if (viewModel.HasWorldCupLicense)
        {
            AddControl<ComboBox>("Division");
        }

        AddControl<ComboBox>("DistanceNumber");
        AddControl<AutoCompleteComboBox>("Referee");
        AddControl<AutoCompleteComboBox>("Starter");
        AddControl<CheckBox>("IsOfficial");
        var eliminationConfigurationView =
            AddControl<EliminationConfigurationView>("EliminationConfiguration", null,
                "EliminationConfiguration");
        // BooleanToVisibilityConverter maps true to Visible and false to Collapsed, so the
        // elimination block takes no space for other races.
        eliminationConfigurationView.SetBinding(VisibilityProperty, new Binding("IsEliminationRace")
        {
            Source = viewModel,
            Converter = new BooleanToVisibilityConverter()
        });

        FinalizeDialog("Save", "Cancel");
    }

    private ActionTextBox CreateActionTextBox(string binding, ICommand command)
    {
        var generateName = new ActionTextBox
        {
            Margin = DefaultFieldMargin
        };
        generateName.ActionButton.Command = command;
        generateName.ActionButton.ToolTip = _rm.GetString("CompetitionGenerateName_ToolTip");
        // Updates the source on every keystroke rather than on focus loss, so validation errors
        // show while the user types.
        generateName.InputTextBox.SetBinding(TextBox.TextProperty, new Binding(binding)
        {
            ValidatesOnDataErrors = true,
            UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
        });
        return generateName;
    }
}
