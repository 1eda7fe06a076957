/*
 * Lists events in columns for name, start, end, type and track, with both dates formatted
 * day-month-year with dashes.
 */
using FenraTor.Dialog.Abstract;
using FenraTor.Dialog.Modules.DatabaseModule.ViewModels;
using System.Windows.Controls;

namespace FenraTor.Dialog.Modules.DatabaseModule.Views;

public class EventListView : EntityListView<EventEditView>
{
    public EventListView(EventListViewModel listViewModel) : base(listViewModel, false)
    {
        AddColumn("Name", width: 120);
        AddColumn("Start", stringFormat: "dd-MM-yyyy");
        AddColumn("End", stringFormat: "dd-MM-yyyy");
        // This column binds the display text rather than the raw event type and uses the header
        // key Type.
        AddColumn("TypeDisplayValue", "Type", width: 120);
        AddColumn("Track", width: 120);
    }
}
