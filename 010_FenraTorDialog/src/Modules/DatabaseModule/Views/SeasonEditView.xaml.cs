/*
 * Builds the season edit dialog in code: a text box for Name and date pickers for Start and End,
 * in that order, finished with Save and Cancel.
 */
using System.Windows.Controls;
using FenraTor.Dialog.Abstract;
using FenraTor.Dialog.Modules.DatabaseModule.ViewModels;

namespace FenraTor.Dialog.Modules.DatabaseModule.Views
{
    public class SeasonEditView : EntityEditView
    {
        public SeasonEditView(SeasonEditViewModel viewModel) : base(viewModel)
        {
            AddControl<TextBox>(nameof(viewModel.Name));
            AddControl<DatePicker>(nameof(viewModel.Start));
            AddControl<DatePicker>(nameof(viewModel.End));
            FinalizeDialog("Save", "Cancel");
        }
    }
}
