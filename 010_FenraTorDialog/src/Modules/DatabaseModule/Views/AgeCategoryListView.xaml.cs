/*
 * Lists age categories in columns for code, name and the age range; the short values get 50-wide
 * columns.
 */
using FenraTor.Dialog.Abstract;
using FenraTor.Dialog.Modules.DatabaseModule.ViewModels;
using System.Windows.Controls;

namespace FenraTor.Dialog.Modules.DatabaseModule.Views;

public class AgeCategoryListView : EntityListView<AgeCategoryEditView>
{
    public AgeCategoryListView(AgeCategoryListViewModel listViewModel) : base(listViewModel, false)
    {
        AddColumn("Code", width: 50);
        AddColumn("Name");
        AddColumn("MinAge", width: 50);
        AddColumn("MaxAge", width: 50);
    }
}
