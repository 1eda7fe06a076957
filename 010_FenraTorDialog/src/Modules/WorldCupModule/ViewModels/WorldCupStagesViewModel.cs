/*
 * Edits the stages of one world cup, and the competitions of whichever stage is selected, in a
 * dialog. OnDialogOpened loads the cup and its stages into _stages, then builds the views and
 * attaches the list handlers. Selecting a stage rebuilds _competitions from that stage's entity,
 * and removing a competition row removes the matching competition from the entity. Save adds new
 * stages, marks existing ones modified, deletes the cup's stored stages missing from the list,
 * commits, disposes the context and closes with OK; Cancel disposes the context and closes without
 * saving.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Data.Entity;
using System.Linq;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.Dialog.Modules.WorldCupModule.Support;
using FenraTor.Infrastructure.Interfaces;
using System.Windows.Data;

namespace FenraTor.Dialog.Modules.WorldCupModule.ViewModels
{
    public class WorldCupStagesViewModel : BindableBase, IDialogAware
    {
        private readonly IAppContext _appContext;
        /// <summary>
        /// Obtained once in the constructor and disposed by both Save and Cancel, so nothing here
        /// can query it after either.
        /// </summary>
        private readonly IDbContext _dbContext;
        /// <summary>
        /// Set by LoadStages and read by saving, initialization and both AddingNew handlers.
        /// </summary>
        private WorldCup _worldCup;
        private EditableWorldCupStage _selectedStage;
        private string _title;
        
        public WorldCupStagesViewModel(IAppContext appContext)
        {
            _appContext = appContext;
            _dbContext = appContext.GetDbContext();
            SaveCommand = new DelegateCommand(ExecuteSave, CanExecuteSave);
            CancelCommand = new DelegateCommand(() =>
            {
                _dbContext.Dispose();
                RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
            });
            InitializeStagesCommand = new DelegateCommand(ExecuteInitializeStages);
        }

        /// <summary>
        /// Both views stay null until OnDialogOpened assigns them.
        /// </summary>
        public ICollectionView Stages { get; private set; }
        public ICollectionView CompetitionStages { get; private set; }
        /// <summary>
        /// BindingList raises AddingNew and ListChanged, which OnDialogOpened handles for both
        /// lists.
        /// </summary>
        public readonly BindingList<EditableWorldCupStageCompetition> _competitions = new();
        public readonly BindingList<EditableWorldCupStage> _stages = new();

        public DelegateCommand SaveCommand { get; }
        public DelegateCommand CancelCommand { get; }
        public DelegateCommand InitializeStagesCommand { get; }

        public EditableWorldCupStage SelectedStage
        {
            get => _selectedStage;
            // Clearing a BindingList raises a reset rather than a Remove, so the removal handler
            // leaves the previous stage's competitions untouched.
            set => SetProperty(ref _selectedStage, value, () =>
            {
                _competitions.Clear();
                // With no stage selected the competition list stays empty.
                if (value == null) return;
                foreach (var c in value.Entity.Competitions)
                {
                    var d = new WorldCupStageCompetitionData
                    {
                        Competition = c,
                        Event = c.Event
                    };
                    // Each row wraps one of the stage entity's competitions and its event,
                    // together with the stage, cup and shared context.
                    _competitions.Add(new EditableWorldCupStageCompetition(value.Entity, d, _worldCup, _dbContext));
                }
            });
        }

        /// <summary>
        /// Acts only on Remove actions while a stage is selected, deleting from the stage entity
        /// the first competition whose CompetitionId matches each removed row; rows with no
        /// Competition are skipped.
        /// </summary>
        private void CompetitionStagesOnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (_selectedStage != null && e.Action == NotifyCollectionChangedAction.Remove)
            {
                foreach (var o in e.OldItems!)
                {
                    if (o is EditableWorldCupStageCompetition { Competition: not null } editableStageCompetition)
                    {
                        var c = _selectedStage.Entity.Competitions.FirstOrDefault(x => x.CompetitionId == editableStageCompetition.Competition.CompetitionId);
                        if (c != null)
                        {
                            _selectedStage.Entity.Competitions.Remove(c);
                        }
                    }
                }
            }
        }

        
        private bool CanExecuteSave()
        {
            // Save is enabled only while every stage's Error is null or empty, which an empty list
            // also satisfies.
            return _stages.All(x => string.IsNullOrEmpty(x.Error));
        }

        private void ExecuteSave()
        {
            foreach (var stage in _stages)
            {
                // An id of 0 marks a stage not yet stored, so it is added; stored stages are
                // attached as Modified so all their values are written.
                if (stage.Entity.WorldCupStageId == 0)
                {
                    _dbContext.Set<WorldCupStage>().Add(stage.Entity);
                }
                else
                {
                    _dbContext.Entry(stage.Entity).State = EntityState.Modified;
                }
            }

            // The ids are read inside the delete query, so any stored stage of this cup whose row
            // was removed from the list is deleted.
            var ids = _stages.Select(x => x.Entity.WorldCupStageId);
            _dbContext.Set<WorldCupStage>()
                .RemoveRange(_dbContext.Set<WorldCupStage>()
                    .Where(x => x.WorldCupId == _worldCup.WorldCupId && !ids.Contains(x.WorldCupStageId)));

            // One SaveChanges commits the adds, updates and deletes together.
            _dbContext.SaveChanges();
            _dbContext.Dispose();
            RequestClose?.Invoke(new DialogResult(ButtonResult.OK));
        }

        private void ExecuteInitializeStages()
        {
            // The cup's own rule sets up the stages of its season's cups, this one included, and
            // saves them; the list then shows this cup's stages as the rule left them.
            _worldCup.GetRuleInstance().InitializeWorldCup(_dbContext, _worldCup.Season);
            _stages.Clear();
            foreach (var stage in _worldCup.Stages)
            {
                _stages.Add(new EditableWorldCupStage(stage));
            }
        }

        private void StagesOnAddingNew(object sender, AddingNewEventArgs e)
        {
            // The next number is one above the highest, for example 1, 2 and 5 give 6 and the name
            // "Stage 6"; an empty list starts at 1.
            var stageNumber = _stages.Any() ? _stages.Max(x => x.Number) + 1 : 1;
            var name = $"Stage {stageNumber}";
            e.NewObject = new EditableWorldCupStage(
                new WorldCupStage
                {
                    WorldCupId = _worldCup.WorldCupId,
                    Number = stageNumber,
                    Name = name
                });
        }

        private void CompetitionsOnAddingNew(object sender, AddingNewEventArgs e)
        {
            // A competition row can be created only for a selected stage; otherwise no new object
            // is supplied.
            if (_selectedStage == null)
            {
                e.NewObject = null;
                return;
            }

            // The new row is tied to the selected stage's entity, the cup and the shared context.
            e.NewObject = new EditableWorldCupStageCompetition(_selectedStage.Entity, _worldCup, _dbContext);
        }


        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            Title = parameters.GetValue<string>("title");
            // Stages are loaded before the views exist and before any handler is attached.
            LoadStages(parameters.GetValue<int>("worldCupId"));

            // Views and handlers are set up only after the initial fill, so loading triggers none
            // of the handlers. The view has bound both already, so they are announced.
            Stages = CollectionViewSource.GetDefaultView(_stages);
            CompetitionStages = CollectionViewSource.GetDefaultView(_competitions);
            RaisePropertyChanged(nameof(Stages));
            RaisePropertyChanged(nameof(CompetitionStages));

            _stages.AddingNew += StagesOnAddingNew;
            // Any change to the stages list re-evaluates whether Save is enabled.
            _stages.ListChanged += (s, e) => SaveCommand.RaiseCanExecuteChanged();
            _competitions.AddingNew += CompetitionsOnAddingNew;
            CompetitionStages.CollectionChanged += CompetitionStagesOnCollectionChanged;
        }

        internal void LoadStages(int worldCupId)
        {
            // First throws if no cup has this id.
            _worldCup = _dbContext.Set<WorldCup>().First(x => x.WorldCupId == worldCupId);

            // Each stage's competitions and their events are loaded with it, which SelectedStage
            // reads when it builds rows.
            foreach (var stage in _dbContext.Set<WorldCupStage>()
                .Include(x => x.Competitions.Select(c => c.Event))
                .Where(x => x.WorldCupId == _worldCup.WorldCupId))
            {
                _stages.Add(new EditableWorldCupStage(stage));
            }
        }

        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        public event Action<IDialogResult> RequestClose;
    }
}
