/*
 * Loads the selected event's individual competitors and all skaters, lets a grid edit them, and
 * saves additions, edits and deletions through the database context. The constructor records the
 * ids of the loaded competitors. Save compares that record with the rows still in the list to find
 * deletions. The nested validation rule reads the view model's private list, sets each validated
 * row's IsValid flag and re-queries SaveCommand, which is enabled only while every row is valid.
 * The dialog host supplies the title when it opens the dialog, and the view model closes itself by
 * raising RequestClose with OK or Cancel.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Data;
using Prism.Commands;
using Prism.Services.Dialogs;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure;
using FenraTor.Infrastructure.Interfaces;

namespace FenraTor.Dialog.Modules.EventModule.ViewModels
{
    public class CompetitorListViewModel : ViewModel, IDialogAware
    {
        private readonly IFenraTorContext _appContext;
        private readonly IDbContext _dbContext;
        /// <summary>
        /// Ids present when the dialog opened. Save deletes any of them that are no longer in the
        /// list.
        /// </summary>
        private readonly int[] _initialCompetitorIds;
        private readonly List<EditableIndividualCompetitor> _competitors = new();
        private readonly List<Skater> _skaters;
        private string _title;

        public CompetitorListViewModel(IDbContext dbContext, IFenraTorContext appContext)
        {
            _dbContext = dbContext;
            _appContext = appContext;
            // Filters competitors by the selected event. The query runs twice: once for the ids
            // and again in the foreach.
            IQueryable<IndividualCompetitor> set = dbContext.Set<IndividualCompetitor>().Where(x => x.EventId == _appContext.SelectedEvent.EventId);
            _initialCompetitorIds = set.Select(c => c.CompetitorId).ToArray();
            foreach (var competitor in set)
            {
                _competitors.Add(new EditableIndividualCompetitor(competitor));
            }

            _skaters = dbContext.Set<Skater>().ToList();
            SaveCommand = new DelegateCommand(Save, CanExecuteSave);
            CancelCommand = new DelegateCommand(Cancel);
            // The view wraps the same list instance, so rows added or removed in the grid change
            // the list that Save and validation read.
            EditableCompetitors = new ListCollectionView(_competitors);
        }
        
        public ListCollectionView EditableCompetitors { get; }
        public DelegateCommand SaveCommand { get; }
        public DelegateCommand CancelCommand { get; }

        /// <summary>
        /// Builds a new view over the same skater list on every read.
        /// </summary>
        public CollectionView SkaterCollection =>
            _skaters != null ? new ListCollectionView(_skaters) : null;
        
        private void Cancel()
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        }
        
        private void Save()
        {
            // Empty competitor
            _competitors.RemoveAll(x => x.Skater == null);

            // New rows are added to the set. Loaded rows are marked Modified as a whole, whether
            // or not they changed.
            var comp = _dbContext.Set<IndividualCompetitor>();
            foreach (var entity in _competitors)
            {
                if (entity.IsNew)
                {
                    comp.Add(entity.Competitor);
                }
                else
                {
                    _dbContext.Entry(entity.Competitor).State =
                        System.Data.Entity.EntityState.Modified;
                }
            }

            // Remove deleted CIndividualCompetitor
            var initIds = _initialCompetitorIds;
            // Example: loaded ids {3, 5, 8} and remaining rows with ids {3, 8} give {5} to delete.
            // A loaded row dropped because it had no skater is deleted here too.
            var toRemove = initIds.Except(_competitors.Select(c => c.Competitor.CompetitorId).ToArray());
            foreach (var rid in toRemove)
            {
                // Find returns the entity with that key, so Remove acts on the tracked instance.
                comp.Remove(comp.Find(rid));
            }
            // One SaveChanges call commits the inserts, updates and deletes together before the
            // dialog closes with OK.
            _dbContext.SaveChanges();
            RequestClose?.Invoke(new DialogResult(ButtonResult.OK));
        }

        private bool CanExecuteSave()
        {
            // An empty list counts as valid.
            return _competitors.All(competitor => competitor.IsValid);
        }

        public void InitializeCompetitor(EditableIndividualCompetitor competitor)
        {
            // The next CNR is the highest in the list plus one. For example, CNRs 2 and 7 give 8.
            // If the list is empty, FirstOrDefault yields 0, which the validation rule rejects.
            competitor.CNR = _competitors.OrderByDescending(c => c.CNR).Select(c => c.CNR + 1).FirstOrDefault();
            competitor.Competitor.EventId = _appContext.SelectedEvent.EventId;
        }
        
        public CompetitorValidationRule GetCompetitorValidationRule()
        {
            return new CompetitorValidationRule(this);
        }

        /// <summary>
        /// Custom ValidationRule for checking a <see cref="CompetitorListViewModel"/>.
        /// Enables row and cell based validation.
        /// </summary>
        public class CompetitorValidationRule : ValidationRule
        {
            private readonly CompetitorListViewModel _viewModel;

            /// <summary>
            /// UpdatedValue runs the rule after the new value reaches the source. The true argument
            /// also validates when the target is updated.
            /// </summary>
            public CompetitorValidationRule(CompetitorListViewModel viewModel) : base(ValidationStep.UpdatedValue, true)
            {
                _viewModel = viewModel;
            }

            /// <summary>
            /// Check all <see cref="EditableIndividualCompetitor"/>s for uniqueness.
            /// </summary>
            public override ValidationResult Validate(object value, CultureInfo cultureInfo)
            {
                // Check for null: Passed value is usually NULL, because it's a whole row to validate, not a cell.
                if (!(value is BindingGroup bindingGroup) || bindingGroup.Items.Count != 1)
                {
                    // Only a binding group holding exactly one row is checked. Anything else
                    // passes.
                    return ValidationResult.ValidResult;
                }

                EditableIndividualCompetitor competitor = ((BindingGroup) value).Items[0] as EditableIndividualCompetitor;
                // The checks run in order, and a later failure replaces an earlier one. A
                // duplicate skater therefore wins over either CNR message.
                var result = new ValidationResult(true, null);
                if (competitor.CNR <= 0)
                {
                    result = new ValidationResult(false, "CNR cannot be zero or smaller");
                }

                // The count includes the row itself, so a value above 1 means another row has the
                // same CNR.
                var cnrRepeated = _viewModel._competitors.Count(x => x.CNR == competitor.CNR);
                if (cnrRepeated > 1)
                {
                    result = new ValidationResult(false, "CNR needs to be unique in list");
                }

                if (competitor.Skater != null)
                {
                    // Rows without a skater skip this check. Save removes them anyway.
                    var skaterRepeated = _viewModel._competitors.Count(x => x.Skater == competitor.Skater);
                    if (skaterRepeated > 1)
                    {
                        result = new ValidationResult(false, "Skater needs to be unique in list");
                    }
                }
                // Only this row's flag changes. Other rows keep the result of their last
                // validation.
                competitor.IsValid = result.IsValid;
                _viewModel.SaveCommand.RaiseCanExecuteChanged();
                return result;
            }
        }
        
        public bool CanCloseDialog() => true;

        public void OnDialogClosed()
        {
            // ignored
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            // Reads the "title" dialog parameter.
            Title = parameters.GetValue<string>("title");
        }

        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        public event Action<IDialogResult> RequestClose;
    }
}
