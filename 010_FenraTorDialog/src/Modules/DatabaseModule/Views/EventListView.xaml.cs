using FenraTor.Dialog.Abstract;
using FenraTor.Dialog.Modules.DatabaseModule.ViewModels;
using System.Windows.Controls;

namespace FenraTor.Dialog.Modules.DatabaseModule.Views;

public class EventListView : EntityListView<EventEditView>
{
    public EventListView(EventListViewModel listViewModel) : base(listViewModel, false)
    {
        AddColumn("Name", Width: 120);
        // Dates show day first, so the 3rd of March 2024 reads as 03-03-2024.
        AddColumn("Start", StringFormat: "dd-MM-yyyy");
        AddColumn("End", StringFormat: "dd-MM-yyyy");
        // The Type column shows TypeDisplayValue rather than the raw event type.
        AddColumn("TypeDisplayValue", "Type", Width: 120);
        AddColumn("Track", Width: 120);
    }
}
