/*
 * Season list with a Name column 120 wide and Start and End columns whose dates are formatted
 * dd-MM-yyyy.
 */
using FenraTor.Dialog.Abstract;
using FenraTor.Dialog.Modules.DatabaseModule.ViewModels;

namespace FenraTor.Dialog.Modules.DatabaseModule.Views
{
    public class SeasonListView : EntityListView<SeasonEditView>
    {
        public SeasonListView(SeasonListViewModel listViewModel) : base(listViewModel, false)
        {
            AddColumn("Name", width: 120);
            AddColumn("Start", stringFormat: "dd-MM-yyyy");
            AddColumn("End", stringFormat: "dd-MM-yyyy");
        }
    }
}
