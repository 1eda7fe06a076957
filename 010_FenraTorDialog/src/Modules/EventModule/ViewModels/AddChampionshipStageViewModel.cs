/*
 * Collects the number, name and competition for a new championship stage in a Prism dialog, then
 * hands the unsaved stage back to the caller. OnDialogOpened reads the title, the existing stage
 * count and the event id, and loads that event's competitions. Choosing a competition enables Save
 * and, while the name is still empty, fills the name from the competition's total distance. Save
 * builds a ChampionshipStage and raises RequestClose with OK and the stage under the "stage" key;
 * nothing is written to the database here.
 */
using System;
using System.Data.Entity;
using System.Linq;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;

namespace FenraTor.Dialog.Modules.EventModule.ViewModels {
    public class AddChampionshipStageViewModel : BindableBase, IDialogAware {
        private readonly IDbContext _dbContext;

        private string _name;

        private int _number;

        private Competition _selectedCompetition;

        private string _title;

        private int _eventId;

        public AddChampionshipStageViewModel(IDbContext dbContext) {
            this._dbContext = dbContext;
            // Save is enabled only while a competition is chosen, so ExecuteSave can read
            // SelectedCompetition without a null check.
            this.Save = new DelegateCommand(this.ExecuteSave, (() => (this._selectedCompetition != null)));
        }

        public DelegateCommand Save { get; }

        public int Number {
            get => this._number;
            set => this.SetProperty(ref this._number, value, "Number");
        }

        public string Name {
            get => this._name;
            set => this.SetProperty(ref this._name, value, "Name");
        }

        public Competition SelectedCompetition {
            get => this._selectedCompetition;
            // Runs only when the selection actually changes. A name is suggested only if none was
            // typed and the competition has a total distance, e.g. 500 gives "500m". The Save
            // state is re-evaluated even when the selection is cleared.
            set => this.SetProperty(ref this._selectedCompetition, value, () => {
                if ((string.IsNullOrEmpty(this.Name) && (this._selectedCompetition != null))) {
                    if (this._selectedCompetition.Distance.TotalDistance.HasValue) {
                        this.Name = $"{this._selectedCompetition.Distance.TotalDistance}m";
                    }
                }
                this.Save.RaiseCanExecuteChanged();
            }, "SelectedCompetition");
        }

        public System.Collections.ObjectModel.ObservableCollection<Competition> Competitions { get; private set; }

        private void ExecuteSave() {
            ChampionshipStage stage = new ChampionshipStage {
                Number = this._number,
                Name = this._name,
                CompetitionId = this.SelectedCompetition.CompetitionId,
                Competition = this.SelectedCompetition
            };
            // The event is copied to a local before invoking, so a handler removed in between
            // cannot cause a call on null.
            Action<IDialogResult> requestClose = this.RequestClose;
            requestClose?.Invoke(new DialogResult(ButtonResult.OK, new DialogParameters {
                {
                    "stage",
                    stage}
            }));
        }

        public bool CanCloseDialog() {
            return true;
        }

        public void OnDialogClosed() {
        }

        public void OnDialogOpened(IDialogParameters parameters) {
            this.Title = parameters.GetValue<string>("title");
            // The next stage number follows the count passed in by the caller, e.g. a stageCount
            // of 3 proposes stage 4.
            this.Number = parameters.GetValue<int>("stageCount") + 1;
            this._eventId = parameters.GetValue<int>("eventId");
            // Only competitions of the passed event are offered, and they are read without change
            // tracking, so picking one here does not register it with this context.
            System.Collections.Generic.List<Competition> competitionList = this._dbContext.Set<Competition>().Where<Competition>((x => (x.EventId == this._eventId))).AsNoTracking<Competition>().ToList<Competition>();
            this.Competitions = new System.Collections.ObjectModel.ObservableCollection<Competition>(competitionList);
            // Competitions has a private setter that raises no notification, so the change is
            // announced explicitly for the view to rebind to the new collection.
            this.RaisePropertyChanged("Competitions");
        }

        public string Title {
            get => this._title;
            set => this.SetProperty(ref this._title, value, "Title");
        }

        public event Action<IDialogResult> RequestClose;
    }
}
