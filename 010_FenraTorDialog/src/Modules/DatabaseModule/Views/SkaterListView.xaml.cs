/*
 * Skater list on the shared person list view, adding an ApiId column 50 wide and an
 * AgeCategoryCode column.
 */
using FenraTor.Dialog.Modules.DatabaseModule.ViewModels;

namespace FenraTor.Dialog.Modules.DatabaseModule.Views
{
    public class SkaterListView : PersonListView<SkaterEditView>
    {
        public SkaterListView(SkaterListViewModel listViewModel) : base(listViewModel)
        {
            AddColumn("ApiId", width: 50);
            AddColumn("AgeCategoryCode");
        }
    }
}
