using System.Windows.Controls;
using FenraTor.Dialog.Modules.DatabaseModule.ViewModels;

namespace FenraTor.Dialog.Modules.DatabaseModule.Views
{
    public class SkaterEditView : PersonEditView
    {
        public SkaterEditView(SkaterEditViewModel viewModel) : base(viewModel)
        {
            #region Controls

            AddControl<TextBox>(nameof(viewModel.ApiId));
            AddControl<CheckBox>(nameof(viewModel.IsActive));
            AddControl<DotNetKit.Windows.Controls.AutoCompleteComboBox>(nameof(viewModel.AgeCategory));
            // The region list shows each region by its Name.
            AddControl<ComboBox>(nameof(viewModel.Region)).DisplayMemberPath = nameof(viewModel.Region.Name);
            AddControl<TextBox>(nameof(viewModel.City));
            AddControl<TextBox>(nameof(viewModel.Club));
            AddControl<TextBox>(nameof(viewModel.TeamSponsor));
            
            // Existing skaters only, because the external person list needs a skater id that a new
            // skater does not have yet.
            if (!viewModel.IsNewEntity) // editablePersons does not (yet) work without skaterid
            {
                AddControl<ExternalPersonListView>(nameof(viewModel.EditableExternalPersonIds));
            }

            FinalizeDialog("Save", "Cancel");

            #endregion
        }
    }
}
