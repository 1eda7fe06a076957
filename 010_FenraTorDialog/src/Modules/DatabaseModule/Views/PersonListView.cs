/*
 * Base list for persons whose edit views derive from PersonEditView. It shows first name, last
 * name, gender and country columns, and the country column displays the nested Country.Code.
 */
using FenraTor.Dialog.Abstract;
using FenraTor.Dialog.Interfaces;

namespace FenraTor.Dialog.Modules.DatabaseModule.Views;

public abstract class PersonListView<TEditView> : EntityListView<TEditView> where TEditView : PersonEditView
{

    protected PersonListView(IEntityListViewModel listViewModel) : base(listViewModel, true)
    {
        AddColumn("FirstName", width: 120);
        AddColumn("LastName", width: 120);
        AddColumn("Gender");
        AddColumn("Country.Code", "Country");
    }
}
