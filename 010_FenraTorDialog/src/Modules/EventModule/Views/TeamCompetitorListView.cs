/*
 * Lists team competitors through the shared entity list view, editing them in
 * TeamCompetitorEditView, with four fixed-width columns and a fixed window size.
 */
namespace FenraTor.Dialog.Modules.EventModule.Views {
    public class TeamCompetitorListView : FenraTor.Dialog.Abstract.EntityListView<FenraTor.Dialog.Modules.EventModule.Views.TeamCompetitorEditView> {

        public TeamCompetitorListView(FenraTor.Dialog.Modules.EventModule.ViewModels.TeamCompetitorListViewModel listViewModel) : 
                base(listViewModel, false) {
            this.AddColumn("CNR", width: 30d);
            this.AddColumn("Name", width: 200d);
            this.AddColumn("Country.Code", "CountryCode", width: 50d);
            this.AddColumn("Category", width: 100d);
            this.MaxHeight = 1024D;
            this.Height = 600D;
            this.Width = 800D;
        }
    }
}
