/*
 * Lists the championships of the event selected in the application context, ordered by creation
 * time, and lets the user add, edit and delete them. Loaded entities, with their stages, sit in an
 * ObservableCollection exposed through its default collection view. Add and Edit open
 * ChampionshipEditViewModel as a dialog. After an OK add the whole list is queried again; after an
 * OK edit only the selected entity is reloaded and the view refreshed. Delete asks for
 * confirmation, then removes the championship with its points, standings and stages and saves at
 * once.
 */
using System;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Linq;
using System.Windows.Data;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.Infrastructure.Annotations;

namespace FenraTor.Dialog.Modules.EventModule.ViewModels {
    public class ChampionshipListViewModel : BindableBase, IDialogAware {
        private static readonly System.Resources.ResourceManager _rm = new System.Resources.ResourceManager(typeof(FenraTor.Dialog.Resources.I18N.Strings));

        private readonly IFenraTorContext _appContext;

        private readonly IDialogService _dialogService;

        /// <summary>
        /// Adding to or removing from this collection updates the bound Championships view
        /// directly.
        /// </summary>
        private readonly ObservableCollection<Championship> _championships;

        private readonly IDbContext _dbContext;

        private Championship _selectedChampionship;

        private string _title;

        public ChampionshipListViewModel([NotNull] IDbContext dbContext, [NotNull] IFenraTorContext appContext, IDialogService dialogService) {
            if ((dbContext == null)) {
                throw new System.ArgumentNullException("dbContext");
            }
            if ((appContext == null)) {
                throw new System.ArgumentNullException("appContext");
            }
            this._dbContext = dbContext;
            this._appContext = appContext;
            this._dialogService = dialogService;
            // Runs the query once, using the event selected at construction time and including
            // each championship's stages.
            this._championships = new ObservableCollection<Championship>(dbContext.Set<Championship>().Include<Championship, System.Collections.Generic.ICollection<ChampionshipStage>>((x => x.Stages)).Where<Championship>((x => (x.EventId == appContext.SelectedEvent.EventId))).OrderBy<Championship, System.DateTime>((x => x.Created)).ToList<Championship>());
            this.Championships = CollectionViewSource.GetDefaultView(this._championships);
            this.AddCommand = new DelegateCommand(this.Add);
            this.EditCommand = new DelegateCommand(this.Edit, (() => (this._selectedChampionship != null)));
            this.DeleteCommand = new DelegateCommand(this.Delete, (() => (this._selectedChampionship != null)));
        }

        public System.ComponentModel.ICollectionView Championships { get; }

        public DelegateCommand AddCommand { get; }

        public DelegateCommand EditCommand { get; }

        public DelegateCommand DeleteCommand { get; }

        public Championship SelectedChampionship {
            get => this._selectedChampionship;
            set {
                this.SetProperty(ref this._selectedChampionship, value, "SelectedChampionship");
                this.EditCommand?.RaiseCanExecuteChanged();
                this.DeleteCommand?.RaiseCanExecuteChanged();
            }
        }

        private void Delete() {
            // The resource message receives the championship name; if the resource is missing, the
            // "{0}" fallback shows just the name.
            this._dialogService.ShowConfirmation(string.Format((_rm.GetString("ChampionshipDeleteRequest_Message") ?? "{0}"), this._selectedChampionship.Name), _rm.GetString("ChampionshipDeleteRequest_Title"), FenraTor.Infrastructure.Controls.MessageBox.MessageBoxImage.Question, ((System.Action<IDialogResult>)((IDialogResult result) => {
                if ((result.Result == ButtonResult.Yes)) {
                    // Dependent rows go first, points of every stage, then standings, then stages,
                    // before the championship itself, and one SaveChanges commits all of it.
                    this._dbContext.Set<Point>().RemoveRange(this._selectedChampionship.Stages.SelectMany<ChampionshipStage, Point>(((ChampionshipStage x) => x.Points)));
                    this._dbContext.Set<Standing>().RemoveRange(this._selectedChampionship.Standings);
                    this._dbContext.Set<ChampionshipStage>().RemoveRange(this._selectedChampionship.Stages);
                    this._dbContext.Set<Championship>().Remove(this._selectedChampionship);
                    this._dbContext.SaveChanges();
                    // The entity is also dropped from the local collection so the list updates
                    // without a new query.
                    this._championships.Remove(this._selectedChampionship);
                    this.SelectedChampionship = null;
                }
            })), null, null);
        }

        private void Edit() {
            // Repeats the command's CanExecute check for direct calls.
            if ((this.SelectedChampionship == null)) {
                return;
            }
            this._dialogService.ShowDialog("ChampionshipEditViewModel", new DialogParameters {
                {
                    "title",
                    string.Format((_rm.GetString("EditChampionship_Title") ?? "{0}"), this._selectedChampionship.ChampionshipId)},
                {
                    "entityId",
                    this.SelectedChampionship.ChampionshipId}
            }, new System.Action<IDialogResult>(dialogResult => {
                    if ((dialogResult.Result == ButtonResult.OK)) {
                        // Reload re-reads the selected championship's scalar values from the
                        // database; Refresh redraws the view, since an in-place change raises no
                        // collection change.
                        this._dbContext.Entry(this.SelectedChampionship).Reload();
                        this.Championships.Refresh();
                    }
                }));
        }

        private void Add() {
            this._dialogService.ShowDialog("ChampionshipEditViewModel", new DialogParameters {
                {
                    "title",
                    _rm.GetString("AddChampionship_Title")},
                {
                    "entityId", null}
            }, new System.Action<IDialogResult>(dialogResult => {
                    if ((dialogResult.Result == ButtonResult.OK)) {
                        // The list is cleared and queried again with the same filter and order, so
                        // the new championship shows up in its creation-time position.
                        this._championships.Clear();
                        this._championships.AddRange(this._dbContext.Set<Championship>().Include<Championship, System.Collections.Generic.ICollection<ChampionshipStage>>((x => x.Stages)).Where<Championship>((x => (x.EventId == this._appContext.SelectedEvent.EventId))).OrderBy<Championship, System.DateTime>((x => x.Created)).ToList<Championship>());
                    }
                }));
        }

        public bool CanCloseDialog() {
            return true;
        }

        public void OnDialogClosed() {
        }

        public void OnDialogOpened(IDialogParameters parameters) {
            this.Title = parameters.GetValue<string>("title");
        }

        public string Title {
            get => this._title;
            set => this.SetProperty(ref this._title, value, "Title");
        }

        public event Action<IDialogResult> RequestClose;
    }
}
