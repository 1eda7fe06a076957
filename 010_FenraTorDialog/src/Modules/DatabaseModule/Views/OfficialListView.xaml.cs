/*
 * Lists officials with the shared person columns from the base constructor plus a narrow ApiId
 * column.
 */
using FenraTor.Dialog.Modules.DatabaseModule.ViewModels;

namespace FenraTor.Dialog.Modules.DatabaseModule.Views;

public class OfficialListView : PersonListView<OfficialEditView>
{
    public OfficialListView(OfficialListViewModel listViewModel) : base(listViewModel)
    {
        AddColumn("ApiId", width: 50);
    }
}
