using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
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
            // skater does not have yet. The entity is loaded after this constructor, so the list is
            // hidden through a binding to IsNewEntity.
            var hiddenForNew = new DataTrigger { Binding = new Binding(nameof(viewModel.IsNewEntity)) { Source = viewModel }, Value = true };
            hiddenForNew.Setters.Add(new Setter(VisibilityProperty, Visibility.Collapsed));
            AddControl<ExternalPersonListView>(nameof(viewModel.EditableExternalPersonIds)).Style =
                new Style(typeof(ExternalPersonListView)) { Triggers = { hiddenForNew } };

            FinalizeDialog("Save", "Cancel");

            #endregion
        }
    }
}
