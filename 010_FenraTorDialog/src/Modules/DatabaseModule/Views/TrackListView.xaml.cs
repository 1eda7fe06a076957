/*
 * Track list columns: Name at width 120, Place, the country's Code shown as Country, IsOutdoor as
 * a check box column, and Altitude.
 */
using FenraTor.Dialog.Abstract;
using FenraTor.Dialog.Modules.DatabaseModule.ViewModels;

namespace FenraTor.Dialog.Modules.DatabaseModule.Views
{
    public class TrackListView : EntityListView<TrackEditView>
    {
        public TrackListView(TrackListViewModel listViewModel) : base(listViewModel, false)
        {
            AddColumn("Name", width: 120);
            AddColumn("Place");
            AddColumn("Country.Code", "Country");
            AddCheckBoxColumn("IsOutdoor");
            AddColumn("Altitude");
        }
    }
}
