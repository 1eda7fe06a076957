/*
 * Builds the track edit dialog in code: text boxes for Name, Place and Altitude, a check box for
 * IsOutdoor, and a country combo box showing each country's ExtendedName, finished with Save and
 * Cancel.
 */
using System.Windows.Controls;
using FenraTor.Dialog.Abstract;
using FenraTor.Dialog.Modules.DatabaseModule.ViewModels;

namespace FenraTor.Dialog.Modules.DatabaseModule.Views
{
    public sealed class TrackEditView : EntityEditView
    {
        public TrackEditView(TrackEditViewModel viewModel) : base(viewModel)
        {
            AddControl<TextBox>(nameof(viewModel.Name));
            AddControl<TextBox>(nameof(viewModel.Place));
            AddControl<CheckBox>(nameof(viewModel.IsOutdoor));
            AddControl<TextBox>(nameof(viewModel.Altitude));
            AddControl<ComboBox>(nameof(viewModel.Country)).DisplayMemberPath = nameof(viewModel.Country.ExtendedName);
            FinalizeDialog("Save", "Cancel");
        }
    }
}
