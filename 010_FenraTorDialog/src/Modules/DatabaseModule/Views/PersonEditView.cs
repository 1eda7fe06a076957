/*
 * Base for person edit forms. It adds name, ISU ID, gender, country, birth and death fields, and
 * subclasses add their own fields and finish the dialog, as OfficialEditView does.
 */
using FenraTor.Dialog.Abstract;
using FenraTor.Dialog.Interfaces;
using System.Windows.Controls;

namespace FenraTor.Dialog.Modules.DatabaseModule.Views;

public abstract class PersonEditView : EntityEditView
{
    protected TextBox PersonId;

    protected PersonEditView(IEntityEditViewModel viewModel) : base(viewModel)
    {
        // An existing person's id is shown read-only; a new person gets no id box.
        if (!viewModel.IsNewEntity)
        {
            AddControl<TextBox>("PersonId", readOnly: true);
        }
        AddControl<TextBox>("FirstName");
        AddControl<TextBox>("LastName");
        AddControl<TextBox>("ISUID");
        AddControl<ComboBox>("Gender");
        AddControl<ComboBox>("Country").DisplayMemberPath = "ExtendedName";
        AddControl<DatePicker>("BirthDate");
        AddControl<DatePicker>("DeathDate");
    }
}
