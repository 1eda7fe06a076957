/*
 * Edits a championship's name, scoring rule and ordered stages on top of the shared
 * EntityEditViewModel, and supplies the selectable rule types. The view works against the Stages
 * collection. AddStage opens the AddChampionshipStageViewModel dialog and appends the returned
 * stage. RemoveStage deletes the selected stage's points and drops it from the list. SaveCommand
 * reconciles Entity.Stages with Stages, removing dropped stages from the context, before the base
 * save runs. Save is enabled only with a non-blank name, a recognised rule and at least one stage;
 * the rule is stored on the entity as a full type name and mapped back to a
 * ChampionshipRuleChoice.
 */
using System.Collections.ObjectModel;
using System.Linq;
using Prism.Commands;
using Prism.Services.Dialogs;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure.Interfaces;

namespace FenraTor.Dialog.Modules.EventModule.ViewModels {
    public class ChampionshipEditViewModel : FenraTor.Dialog.Abstract.EntityEditViewModel<Championship> {
        private ChampionshipStage _selectedStage;

        private readonly IFenraTorContext _appContext;

        private readonly IDialogService _dialogService;

        private readonly System.Resources.ResourceManager _rm = new System.Resources.ResourceManager(typeof(FenraTor.Dialog.Resources.I18N.Strings));

        /// <summary>
        /// Rules builds a new list on each access; this property keeps the one list obtained at
        /// construction, so SelectedRule returns the same instances the view binds to.
        /// </summary>
        public System.Collections.Generic.List<ChampionshipRuleChoice> ChampionshipRules { get; } = ChampionshipRuleChoice.Rules;

        public ChampionshipEditViewModel(IDbContext context, IFenraTorContext appContext, IDialogService dialogService) : 
                base(context, dialogService) {
            this._appContext = appContext;
            this._dialogService = dialogService;
            this.Stages = new ObservableCollection<ChampionshipStage>();
            this.AddStageCommand = new DelegateCommand(this.AddStage);
            this.RemoveStageCommand = new DelegateCommand(this.RemoveStage, (() => (this._selectedStage != null)));
        }

        /// <summary>
        /// For an existing championship, its stored stages are copied into Stages; for a new one,
        /// the entity is tied to the event currently selected in the application context.
        /// </summary>
        public override void LoadEntity(object id) {
            base.LoadEntity(id);
            if ((this.IsNewEntity == false)) {
                foreach (ChampionshipStage stage in this.Entity.Stages) {
                    this.Stages.Add(stage);
                }
            }
            else {
                this.Entity.EventId = this._appContext.SelectedEvent.EventId;
            }
        }

        /// <summary>
        /// Any failing condition disables Save, e.g. a name of only spaces, a stored rule name
        /// matching no choice, or an empty stage list.
        /// </summary>
        protected override bool CanExecuteSaveCommand() {
            return ((string.IsNullOrWhiteSpace(this.Name) == false) 
                        && ((this.SelectedRule != null) 
                        && this.Stages.Any<ChampionshipStage>()));
        }

        public DelegateCommand AddStageCommand { get; }

        public DelegateCommand RemoveStageCommand { get; }

        public ChampionshipStage SelectedStage {
            get => this._selectedStage;
            set {
                this.SetProperty(ref this._selectedStage, value, "SelectedStage");
                this.RemoveStageCommand.RaiseCanExecuteChanged();
            }
        }

        public string Name {
            // The view evaluates Save before OnDialogOpened loads the entity.
            get => this.Entity?.Name;
            set {
                if ((this.Entity.Name == value)) {
                    return;
                }
                this.Entity.Name = value;
                this.Save.RaiseCanExecuteChanged();
                this.RaisePropertyChanged("Name");
            }
        }

        public ChampionshipRuleChoice SelectedRule {
            // Returns null when the stored rule name matches none of the choices, which also keeps
            // Save disabled.
            get => this.ChampionshipRules.FirstOrDefault<ChampionshipRuleChoice>(x => (x.ChampionshipRule.FullName == this.Entity.Rule));
            set {
                // Expects a non-null choice; the entity stores the rule as the type's full name,
                // and nothing is raised when it is unchanged.
                if ((this.Entity.Rule == value.ChampionshipRule.FullName)) {
                    return;
                }
                this.Entity.Rule = value.ChampionshipRule.FullName;
                this.Save.RaiseCanExecuteChanged();
                this.RaisePropertyChanged("SelectedRule");
            }
        }

        public ObservableCollection<ChampionshipStage> Stages { get; }

        protected override void SaveCommand() {
            // Stages still on the entity but no longer in Stages are removed from the context. The
            // entity's collection is then rebuilt in Stages order, so stages added twice (to both
            // lists in AddStage) end up only once.
            this.DbContext.Set<ChampionshipStage>().RemoveRange(this.Entity.Stages.Except<ChampionshipStage>(this.Stages));
            this.Entity.Stages.Clear();
            foreach (ChampionshipStage stage in this.Stages) {
                this.Entity.Stages.Add(stage);
            }
            base.SaveCommand();
        }

        private void RemoveStage() {
            // The stage's points are removed from the context here, but the stage itself is only
            // removed at save time, by SaveCommand.
            this.DbContext.Set<Point>().RemoveRange(this._selectedStage.Points.ToList<Point>());
            this._selectedStage.Points.Clear();
            this.Stages.Remove(this._selectedStage);
            // Clearing the selection goes through the setter, so RemoveStageCommand is disabled
            // again.
            this.SelectedStage = null;
        }

        private void AddStage() {
            // Passes the current stage count so the dialog can propose the next number, and the
            // event id so it lists only this event's competitions.
            this._dialogService.ShowDialog("AddChampionshipStageViewModel", new DialogParameters {
                {
                    "title",
                    this._rm.GetString("AddChampionshipStageDialog_Title")},
                {
                    "stageCount",
                    this.Stages.Count},
                {
                    "eventId",
                    this._appContext.SelectedEvent.EventId}
            }, new System.Action<IDialogResult>(dialogResult => {
                    if ((dialogResult.Result == ButtonResult.OK)) {
                        ChampionshipStage stage = dialogResult.Parameters.GetValue<ChampionshipStage>("stage");
                        // Only the competition id, name and number are copied from the returned
                        // stage; the dialog's Competition object is not carried over, and the new
                        // stage is linked to this championship.
                        ChampionshipStage addStage = new ChampionshipStage {
                            Championship = this.Entity,
                            CompetitionId = stage.CompetitionId,
                            Name = stage.Name,
                            Number = stage.Number
                        };
                        this.Stages.Add(addStage);
                        // The stage goes into both the view list and the entity; Save is
                        // re-evaluated because a first stage can enable it.
                        this.Entity.Stages.Add(addStage);
                        this.Save.RaiseCanExecuteChanged();
                }}));
        }

        public override string Error { get; }
    }

    /// <summary>
    /// Wraps a championship rule type for display, taking its label from the string resources under
    /// the type's short name.
    /// </summary>
    public class ChampionshipRuleChoice {
        private static readonly System.Resources.ResourceManager ResourceManager = new System.Resources.ResourceManager(typeof(FenraTor.Dialog.Resources.I18N.Strings));

        public ChampionshipRuleChoice(System.Type championshipRuleType) {
            this.ChampionshipRule = championshipRuleType;
        }

        public ChampionshipRuleChoice(string rule) {
            // Looks the rule type up by name in the FenraTor.DAL assembly. An unknown name
            // leaves the type null.
            this.ChampionshipRule = System.Type.GetType(rule + ", FenraTor.DAL");
        }

        /// <summary>
        /// The resource key is the type's short name, e.g. DefaultChampionshipRule.
        /// </summary>
        public string Name => ResourceManager.GetString(this.ChampionshipRule.Name);

        public System.Type ChampionshipRule { get; set; }

        /// <summary>
        /// Builds a new list of the three fixed rule types on every call.
        /// </summary>
        public static System.Collections.Generic.List<ChampionshipRuleChoice> Rules => new System.Collections.Generic.List<ChampionshipRuleChoice> {
            new ChampionshipRuleChoice(typeof(FenraTor.DAL.Support.ChampionshipRules.DefaultChampionshipRule)),
            new ChampionshipRuleChoice(typeof(FenraTor.DAL.Support.ChampionshipRules.SingleDistanceChampionshipRule)),
            new ChampionshipRuleChoice(typeof(FenraTor.DAL.Support.ChampionshipRules.FastestTimeChampionshipRule))
        };

        public override string ToString() {
            return this.Name;
        }
    }
}
