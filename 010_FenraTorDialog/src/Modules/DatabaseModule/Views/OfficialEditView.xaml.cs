/*
 * Adds an ApiId box after the person fields from the base constructor, then Save and Cancel.
 */
using FenraTor.Dialog.Abstract;
using System.Windows.Controls;

namespace FenraTor.Dialog.Modules.DatabaseModule.Views;

public class OfficialEditView : PersonEditView
{
    public OfficialEditView(ViewModels.OfficialEditViewModel viewModel) : base(viewModel)
    {
        AddControl<TextBox>("ApiId");

        FinalizeDialog("Save", "Cancel");
    }
}
