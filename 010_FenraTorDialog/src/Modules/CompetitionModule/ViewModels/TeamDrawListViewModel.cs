/*
 * Loads a competition's team draw into editable rows, lets the grid add, renumber and remove rows,
 * and writes the rows back through a start-list command. The constructor reads teams and existing
 * results in one short-lived database context. It wraps each result in an EditableTeamResult that
 * points at the same team objects offered by GetTeamCollection. Each row is subscribed through
 * TrackResult so that a change in its IsValid re-evaluates SaveCommand, which is enabled only
 * while every row is valid. Save sends the rows left in the list, and DrawChanged is cleared after
 * each save.
 */
using Prism.Commands;
using Prism.Services.Dialogs;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.Dialog.CommandHandlers;
using FenraTor.Dialog.Commands;
using FenraTor.Infrastructure;
using FenraTor.Infrastructure.Abstract;
using FenraTor.Infrastructure.Controls.MessageBox;
using FenraTor.Infrastructure.Interfaces;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Entity;
using System.Linq;
using System.Resources;
using System.Windows.Data;

namespace FenraTor.Dialog.Modules.CompetitionModule.ViewModels
{
    public class TeamDrawListViewModel : ViewModel, IDrawChanged
    {
        private readonly IFenraTorContext _appContext;
        private readonly int _competitionId;
        private readonly IDialogService _dialogService;
        /// <summary>
        /// Kept in CNR order; used both to resolve the rows' teams and to fill the team picker.
        /// </summary>
        internal readonly List<TeamCompetitor> Competitors;
        private readonly int[] _initialIds;
        internal readonly List<EditableTeamResult> Results;
        private readonly ResourceManager _rm = new(typeof(Resources.I18N.Strings));
        private bool _drawChanged;

        public ListCollectionView EditableResults { get; }
        public ListCollectionView ArmbandChoices { get; }

        public TeamDrawListViewModel(IFenraTorContext appContext, int competitionId, IDialogService dialogService)
        {
            _appContext = appContext;
            _competitionId = competitionId;
            _dialogService = dialogService;
            using (var dbContext = _appContext.GetDbContext())
            {
                var competition = dbContext.Set<Competition>().First(x => x.CompetitionId == competitionId);
                // A mixed competition offers every team of the event, any other only the teams of
                // its category.
                Competitors = dbContext.Set<TeamCompetitor>().Include(x => x.Members)
                    .Where(x => x.EventId == competition.EventId).ToList()
                    .Where(x => competition.Category == Categories.Mixed || x.Category == competition.Category)
                    .OrderBy(x => x.CNR).ToList();
                // Rows come out sorted by start number, then by the stored armband value.
                var results = dbContext.Set<TeamResult>().Include(x => x.Competitor)
                    .Where(x => x.CompetitionId == competitionId).ToList()
                    .OrderBy(x => x.StartNumber).ThenBy(x => x.ArmbandDbValue).ToList();
                _initialIds = results.Select(x => x.ResultId).ToArray();
                // Rows point at the loaded competitor objects, so the picker lists and the rows
                // agree by reference.
                Results = results.Select(x => new EditableTeamResult(new TeamResultData
                {
                    ResultId = x.ResultId,
                    StartNumber = x.StartNumber,
                    Armband = x.Armband,
                    CNR = x.Competitor?.CNR,
                    Competitor = Competitors.FirstOrDefault(c => c.CompetitorId == x.CompetitorId) ?? x.Competitor as TeamCompetitor
                })).ToList();
            }
            // Subscribes before the view is created, so validity changes on loaded rows already
            // reach SaveCommand.
            Results.ForEach(TrackResult);
            EditableResults = new ListCollectionView(Results);
            // Every Armbands value becomes a choice for the armband column.
            ArmbandChoices = new ListCollectionView(Enum.GetValues(typeof(Armbands)).Cast<Enum>().ToList());
            // Loaded rows start valid, since the EditableTeamResult constructor with initial
            // values sets IsValid to true.
            SaveCommand = new DelegateCommand(Save, () => Results.All(x => x.IsValid));
            DrawChanged = false;
        }

        #region Commands

        /// <summary>
        /// Builds a fresh picker list for one row from DrawCandidateFilter.GetAvailable, passing
        /// all teams, all rows, the row being edited and how to read a row's team.
        /// </summary>
        public ListCollectionView GetTeamCollection(EditableTeamResult currentResult)
        {
            var availableCompetitors =
                DrawCandidateFilter.GetAvailable(Competitors, Results, currentResult, result => result.Competitor);

            var collection = new ListCollectionView(availableCompetitors);

            return collection;
        }

        /// <summary>
        /// Save the entered values to the database
        /// </summary>
        public DelegateCommand SaveCommand { get; }

        private void Save()
        {
            // Rows without a team are dropped first, so the mapping below can read
            // Competitor.CompetitorId on every remaining row.
            Results.RemoveAll(x => x.Competitor == null);
            // WPF refuses Refresh while a grid edit is open.
            if (!EditableResults.IsEditingItem && !EditableResults.IsAddingNew)
                EditableResults.Refresh();

            using (var dbContext = _appContext.GetDbContext())
            {
                var computationHandler = new StartListCommandHandler(dbContext);

                // Each remaining row becomes a TeamResult carrying its ResultId, team id, start
                // number and armband, and the handler receives them all in one command.
                var command = new SaveTeamStartListCommand(_competitionId, Results.Select(x => new TeamResult()
                {
                    ResultId = x.ResultId,
                    CompetitorId = x.Competitor.CompetitorId,
                    StartNumber = x.StartNumber,
                    Armband = x.Armband
                }).ToArray());

                computationHandler.Handle(command);
            }

            _dialogService.ShowNotification(_rm.GetString("SaveStartListConfirmationContent"),
                _rm.GetString("SaveStartListConfirmationTitle"), MessageBoxImage.Information,
                null);

            DrawChanged = false;
        }

        private void TrackResult(EditableTeamResult result)
        {
            // Removing before adding keeps a row from being subscribed twice if TrackResult runs
            // again for it.
            result.PropertyChanged -= ResultOnPropertyChanged;
            result.PropertyChanged += ResultOnPropertyChanged;
        }

        private void ResultOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only validity changes affect whether the draw may be saved.
            if (e.PropertyName == nameof(EditableTeamResult.IsValid)) SaveCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Called for a new grid row; it picks the next pair position from the row that sorts last,
        /// and with no rows the new row keeps its defaults. If the last row is pair 3 with an
        /// armband whose numeric value is odd, the new row becomes pair 4, White; otherwise it
        /// becomes pair 3, Red. A last row with pair 0 gives pair 1, White.
        /// </summary>
        public void InitializeResult(EditableTeamResult result)
        {
            TrackResult(result);

            var last = Results.OrderBy(x => x.StartNumber).ThenBy(x => x.Armband).LastOrDefault();

            if (last == null)
            {
                return;
            }

            if (last.StartNumber == 0)
            {
                result.StartNumber = 1;
                result.Armband = Armbands.White;
            }
            else if ((int)last.Armband % 2 == 1)
            {
                result.StartNumber = last.StartNumber + 1;
                result.Armband = Armbands.White;
            }
            else
            {
                result.StartNumber = last.StartNumber;
                result.Armband = Armbands.Red;
            }
        }

        public void DeleteDraw(List<EditableTeamResult> results)
        {
            var confirmationString = "";
            bool deleteConfirmed = false;

            // External editing (in place in datagrid)
           if (EditableResults.IsEditingItem || EditableResults.IsAddingNew)
           {
               _dialogService.ShowNotification(_rm.GetString("DeleteWhileEditingMBContent"), _rm.GetString("DeleteWhileEditingMBTitle"), MessageBoxImage.Warning, null);
               return;
           }

            var ids = new List<int>();
            foreach (var editableResult in results)
            {
                ids.Add(editableResult.ResultId);
            }
            
            using (var dbContext = _appContext.GetDbContext())
            {
                // Only rows already stored in the database are found here; each one with a status
                // or any recorded lap adds a line with its start number and location.
                var startedResults = dbContext.Set<TeamResult>().Include(x => x.Laps).Where(x => ids.Contains(x.ResultId)).ToList();
                foreach (var result in startedResults.Where(x => x.Status.HasValue || x.Laps.Any()))
                {
                    confirmationString +=
                        string.Format(_rm.GetString("DeleteDrawRowWithResultMessage"), result.StartNumber,
                            result.StartLocation) + "\n";
                };
            }

            // Rows without results are removed without asking; otherwise the callback sets
            // deleteConfirmed only on Yes, and the flag is read after ShowConfirmation returns.
            if (!string.IsNullOrEmpty(confirmationString))
            {
                _dialogService.ShowConfirmation(confirmationString, _rm.GetString("DeleteDrawRowWithResultTitle"),
                    MessageBoxImage.Question, confirmation => { deleteConfirmed = confirmation.Result == ButtonResult.Yes; });
            }
            else
            {
                deleteConfirmed = true;
            }

            if (deleteConfirmed)
            {
                foreach (var editableResult in results)
                {
                    // Removal changes only the in-memory list; no database row is touched here.
                    Results.Remove(editableResult);
                }

                EditableResults.Refresh();
            }
        }

        #endregion

        /// <summary>
        /// Set by SetDrawChanged and cleared by the constructor and Save, with change notification
        /// through SetProperty.
        /// </summary>
        public bool DrawChanged
        {
            get => _drawChanged;
            private set => SetProperty(ref _drawChanged, value);
        }

        public void SetDrawChanged()
        {
            DrawChanged = true;
        }
    }

    /// <summary>
    /// Grid row wrapping TeamResultData; its setters write straight into EditableData and raise
    /// change notifications.
    /// </summary>
    public class EditableTeamResult : EditableBase<TeamResultData>
    {
        public EditableTeamResult()
        {
        }
        
        /// <summary>
        /// Rows built from data start valid, while the parameterless constructor leaves IsValid
        /// false until it is set.
        /// </summary>
        public EditableTeamResult(TeamResultData initialValues) : base(initialValues)
        {
            IsValid = true;
        }

        public int ResultId => EditableData.ResultId;

        public int StartNumber
        {
            get => EditableData.StartNumber;
            set => SetProperty(ref EditableData.StartNumber, value);
        }

        public Armbands Armband
        {
            get => EditableData.Armband;
            // Changing the armband also refreshes StartLocation, which is derived from it.
            set => SetProperty(ref EditableData.Armband, value, () =>
            {
                RaisePropertyChanged(nameof(StartLocation));
            });
        }

        public string StartLocation => TeamResult.GetStartLocationDisplay(TeamResult.GetStartLocation(Armband));

        public int? CNR
        {
            get => EditableData.CNR;
            set => SetProperty(ref EditableData.CNR, value);
        }
        
        /// <summary>
        /// Empty string when the row has no team or the team has no country.
        /// </summary>
        public string Country => EditableData.Competitor?.Country?.Code ?? "";

        public string TeamName => EditableData.Competitor?.Name;

        public TeamCompetitor Competitor
        {
            get => EditableData.Competitor;
            set
            {
                // TeamName and Country are refreshed only when the team actually changes.
                if (SetProperty(ref EditableData.Competitor, value))
                {
                    RaisePropertyChanged(nameof(TeamName));
                    RaisePropertyChanged(nameof(Country));
                }
            }
        }

        private bool _isValid;

        public bool IsValid
        {
            get => _isValid;
            set => SetProperty(ref _isValid, value);
        }
    }
}
