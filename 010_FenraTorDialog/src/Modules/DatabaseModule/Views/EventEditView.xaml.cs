/*
 * Builds the event edit form with text fields for the names, date pickers for start and end, and
 * combo boxes for season, event type and track. It also adds a national flag checkbox, a read-only
 * path box, and Save and Cancel.
 */
using FenraTor.Dialog.Abstract;
using System.Windows.Controls;

namespace FenraTor.Dialog.Modules.DatabaseModule.Views;

public class EventEditView : EntityEditView
{
    public EventEditView(ViewModels.EventEditViewModel viewModel) : base(viewModel)
    {
        AddControl<TextBox>("Name");
        AddControl<TextBox>("ShortName");
        AddControl<DatePicker>("Start");
        AddControl<DatePicker>("End");
        AddControl<ComboBox>("Season");
        AddControl<ComboBox>("EventType");
        AddControl<CheckBox>("IsNational");
        AddControl<ComboBox>("Track");
        AddControl<TextBox>("EventPath", readOnly: true);

        FinalizeDialog("Save", "Cancel");
    }
}
