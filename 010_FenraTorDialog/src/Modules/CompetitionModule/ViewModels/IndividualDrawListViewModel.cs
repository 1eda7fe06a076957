/*
 * Loads the start list of one individual competition and lets the user edit, auto-draw, delete and
 * save its rows. The view model's constructor reads the competition, its existing results and the
 * event's eligible competitors from a short-lived database context, then wraps each result in an
 * EditableIndividualResult held in the Results list. The grid binds to EditableResults, a
 * ListCollectionView over that same list, so code that adds or removes rows must refresh the view.
 * Save, pairs and quartets commands run only while every row reports IsValid, and row validity
 * changes re-query them. Any edit, redistribution or deletion sets DrawChanged, which Save resets
 * after the command handler has stored the rows.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Entity;
using System.Linq;
using System.Resources;
using Prism.Commands;
using Prism.Services.Dialogs;
using FenraTor.Dialog.Commands;
using FenraTor.Dialog.CommandHandlers;
using FenraTor.Dialog.Resources.I18N;
using FenraTor.Infrastructure;
using FenraTor.Infrastructure.Abstract;
using FenraTor.Infrastructure.Controls.MessageBox;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.DAL.Entities;
using DbEnum = FenraTor.DAL.DbEnum;
using Interfaces = FenraTor.Infrastructure.Interfaces;
using FenraTor.DAL.Abstract;
using System.Windows.Data;

namespace FenraTor.Dialog.Modules.CompetitionModule.ViewModels
{
    /// <summary>
    /// Holds the draw of one competition; DrawChanged tells callers whether unsaved changes exist.
    /// </summary>
    public class IndividualDrawListViewModel : ViewModel, IDrawChanged
    {
        private readonly IFenraTorContext _appContext;
        /// <summary>
        /// Event competitors eligible for this competition, filled once in the constructor.
        /// </summary>
        internal readonly List<IndividualCompetitor> Competitors;
        private readonly int _competitionId;
        private readonly IDialogService _dialogService;
        private bool _drawChanged;
        private readonly ResourceManager _rm = new ResourceManager(typeof(Strings));
        /// <summary>
        /// Skaters of the eligible competitors, the source for each row's skater picker.
        /// </summary>
        private readonly List<Skater> _skaters = new List<Skater>();
        /// <summary>
        /// Live rows of the draw; EditableResults wraps this list, and List&lt;T&gt; raises no
        /// collection events, so removals here need EditableResults.Refresh().
        /// </summary>
        internal readonly List<EditableIndividualResult> Results = new List<EditableIndividualResult>();

        /// <summary>
        /// All data is read inside one using block, so entities kept afterwards (competitors,
        /// skaters) are detached from their context.
        /// </summary>
        public IndividualDrawListViewModel(IFenraTorContext appContext, int competitionId, IDialogService dialogService)
        {
            _competitionId = competitionId;
            _dialogService = dialogService;
            _appContext = appContext;
            using (var peDb = _appContext.GetDbContext())
            {
                // First throws if the competition id does not exist, so the view model cannot be
                // built for a missing competition.
                var competition = peDb.Set<Competition>().First(x => x.CompetitionId == competitionId);
                var results = peDb.Set<IndividualResult>().Where(x => x.CompetitionId == competitionId)
                    .OrderBy(x => x.StartNumber).ThenBy(x => x.ArmbandDbValue).ToList();
                // Mixed competitions accept every individual competitor of the event; other
                // categories keep only persons whose Gender equals the category's database value.
                if (competition.Category == Categories.Mixed)
                {
                    // The {0} and {1} placeholders are passed to SqlQuery as parameters, not
                    // spliced into the text.
                    Competitors = peDb.Set<IndividualCompetitor>().SqlQuery(@"SELECT * FROM Competitor AS C LEFT JOIN Person AS P ON C.SkaterId = P.PersonId
                    WHERE C.EventId = {0} AND Discriminator = 'individual'", competition.EventId).ToList();
                }
                else
                {
                    Competitors = peDb.Set<IndividualCompetitor>().SqlQuery(@"SELECT * FROM Competitor AS C LEFT JOIN Person AS P ON C.SkaterId = P.PersonId
                    WHERE C.EventId = {0} AND Discriminator = 'individual' AND P.Gender = {1}", competition.EventId, DbEnum.GetDbValue(competition.Category)).ToList();
                }
                foreach (var competitor in Competitors)
                {
                    _skaters.Add(competitor.Skater);
                }
                // Rows keep the order from the query above, by start number and then armband
                // database value, which becomes the grid's initial order.
                foreach (var result in results)
                {
                    // The as cast yields null for a competitor that is not individual, and Skater
                    // then becomes null through the ?. operator.
                    var individualCompetitor = result.Competitor as IndividualCompetitor;
                    Results.Add(new EditableIndividualResult(new IndividualResultData()
                    {
                        ResultId = result.ResultId,
                        Armband = result.Armband,
                        CNR = result.Competitor.CNR,
                        Competitor = individualCompetitor,
                        Skater = individualCompetitor?.Skater,
                        StartNumber = result.StartNumber
                    }));
                }
                EditableResults = new ListCollectionView(Results);
            }
            // Subscribing after all rows exist lets validity changes of loaded rows re-query the
            // commands.
            Results.ForEach(TrackResult);
            // Every value of the enum becomes an item, boxed as Enum, for the grid's choice
            // columns.
            LaneChoices = new ListCollectionView(Enum.GetValues(typeof(Lanes)).Cast<Enum>().Select(value => value).ToList());
            ArmbandChoices = new ListCollectionView(Enum.GetValues(typeof(Armbands)).Cast<Enum>().Select(value => value).ToList());
            // All returns true on an empty list, so with no rows the three commands stay enabled.
            SaveCommand = new DelegateCommand(Save, () => Results.All(x => x.IsValid));
            PairsCommand = new DelegateCommand(() => { DistributePairs(Results); DrawChanged = true; }, () => Results.All(x => x.IsValid));
            QuartetsCommand = new DelegateCommand(() => { DistributeQuartets(Results); DrawChanged = true; }, () => Results.All(x => x.IsValid));
            // Resets the flag so loading the draw does not count as an unsaved change.
            DrawChanged = false;
        }

        /// <summary>Position of an armband in the draw: Red, White, Blue, Yellow, then the others by value.</summary>
        private static int DrawPosition(Armbands armband) => armband switch
        {
            Armbands.Red => 0,
            Armbands.White => 1,
            Armbands.Blue => 2,
            Armbands.Yellow => 3,
            _ => (int)armband
        };

        /// <summary>
        /// Reassigns start numbers and armbands in place, in the current draw order, filling races
        /// of four where possible. Traces: 4 rows give 1R,1W,1B,1Y; 5 rows give 1R then
        /// 2R,2W,2B,2Y; 6 rows give 1R,1W then 2R,2W,2B,2Y; 7 rows give 1R,1B,1Y then 2R,2W,2B,2Y;
        /// 0 rows change nothing. Since every odd count leaves remainder 1 or 3 when divided by 4,
        /// one of the two branches below always assigns the second row.
        /// </summary>
        internal static void DistributeQuartets(List<EditableIndividualResult> rows)
        {
            // Orders by start number and draw position; the quartet state machine below then hands
            // out Red, White, Blue, Yellow within each start number.
            var results = rows.OrderBy(x => x.StartNumber).ThenBy(x => DrawPosition(x.Armband)).ToList();
            EditableIndividualResult previous = null;
            foreach (var result in results)
            {
                result.BeginEdit();
                if (previous is null)
                {
                    result.StartNumber = 1;
                    result.Armband = Armbands.Red;
                }
                else if (previous.StartNumber == 1 && previous.Armband == Armbands.Red && results.Count % 2 == 1)
                {
                    // With an odd count not filling quartets, the second row becomes a lone skater
                    // in race 2 (count % 4 == 1) or joins race 1 as a trio R, b (count % 4 == 3).
                    if (results.Count % 4 == 1)
                    {
                        result.StartNumber = 2;
                        result.Armband = Armbands.Red;
                    }
                    if (results.Count % 4 == 3)
                    {
                        result.StartNumber = 1;
                        result.Armband = Armbands.Blue;
                    }
                }
                else if (previous.StartNumber == 1 && previous.Armband == Armbands.White && results.Count % 4 == 2)
                {
                    // Count 6 trace: after 1R and 1W the third row opens race 2, so the remaining
                    // four form a full quartet.
                    result.StartNumber = 2;
                    result.Armband = Armbands.Red;
                }
                else if (previous.Armband == Armbands.Yellow)
                {
                    // Yellow closes a race, so the next row opens the following start number in
                    // Red.
                    result.StartNumber = previous.StartNumber + 1;
                    result.Armband = Armbands.Red;
                }
                else if (previous.Armband == Armbands.Blue)
                {
                    result.Armband = Armbands.Yellow;
                    result.StartNumber = previous.StartNumber;
                }
                else if (previous.Armband == Armbands.White)
                {
                    result.Armband = Armbands.Blue;
                    result.StartNumber = previous.StartNumber;
                }
                else if (previous.Armband == Armbands.Red)
                {
                    result.Armband = Armbands.White;
                    result.StartNumber = previous.StartNumber;
                }
                result.EndEdit();
                previous = result;
            }
        }

        /// <summary>
        /// Reassigns rows in place, in current draw order, into races of two. With an odd count the
        /// first row races alone: 5 rows give 1R, 2R,2W, 3R,3W; 4 rows give 1R,1W, 2R,2W; 1 row
        /// gives 1R.
        /// </summary>
        internal static void DistributePairs(List<EditableIndividualResult> rows)
        {
            var results = rows.OrderBy(x=>x.StartNumber).ThenBy(x=>DrawPosition(x.Armband)).ToList();
            EditableIndividualResult previous = null;
            for (int i = 0; i < results.Count; i++)
            {
                var result = results[i];
                result.BeginEdit();
                if (previous is null)
                {
                    result.StartNumber = 1;
                    result.Armband = Armbands.Red;
                }
                else if (previous.StartNumber == 1 && previous.Armband == Armbands.Red && results.Count % 2 == 1)
                {
                    // Moves the second row on so that race 1 keeps only the first row.
                    result.StartNumber = 2;
                    result.Armband = Armbands.Red;
                }
                else if (previous.Armband == Armbands.White)
                {
                    // After White the race is full, so numbering moves to the next start number.
                    result.StartNumber = previous.StartNumber + 1;
                    result.Armband = Armbands.Red;
                }
                else
                {
                    result.Armband = Armbands.White;
                    result.StartNumber = previous.StartNumber;
                }
                result.EndEdit();
                previous = result;
            }
        }

        public DelegateCommand SaveCommand { get; }
        public DelegateCommand PairsCommand { get; }
        public DelegateCommand QuartetsCommand { get; }
        public ListCollectionView EditableResults { get; }
        public ListCollectionView LaneChoices { get; }
        public ListCollectionView ArmbandChoices { get; }
        /// <summary>
        /// Builds a new view on each call from DrawCandidateFilter.GetAvailable over all eligible
        /// skaters, all rows and the row being edited, with Skater as each row's key.
        /// </summary>
        public ListCollectionView GetSkaterCollection(EditableIndividualResult currentResult)
        {
            return new ListCollectionView(DrawCandidateFilter.GetAvailable(_skaters, Results, currentResult, result => result.Skater));
        }

        public bool DrawChanged
        {
            get => _drawChanged;
            // The private setter goes through SetProperty, so bound views see each change.
            private set => SetProperty(ref _drawChanged, value);
        }

        /// <summary>
        /// Public entry point that lets other code mark the draw as changed without exposing the
        /// setter.
        /// </summary>
        public void SetDrawChanged() => DrawChanged = true;

        /// <summary>
        /// Removing the handler first keeps it from being attached twice when a row is tracked
        /// again.
        /// </summary>
        private void TrackResult(EditableIndividualResult result)
        {
            result.PropertyChanged -= ResultOnPropertyChanged;
            result.PropertyChanged += ResultOnPropertyChanged;
        }

        private void ResultOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only validity changes affect the command states.
            if (e.PropertyName != nameof(EditableIndividualResult.IsValid)) return;
            SaveCommand.RaiseCanExecuteChanged();
            PairsCommand.RaiseCanExecuteChanged();
            QuartetsCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Entry point for a row added through the grid; it is tracked for validity before its
        /// start number and armband are chosen.
        /// </summary>
        public void InitializeResult(EditableIndividualResult result)
        {
            TrackResult(result);
            InitializeResult(Results, result);
        }

        internal static void InitializeResult(List<EditableIndividualResult> rows, EditableIndividualResult result)
        {
            // The new row continues after the highest start number and draw position present; with
            // no rows at all it is left unchanged.
            var lastResult = rows.OrderBy(x =>x.StartNumber).ThenBy(x=>DrawPosition(x.Armband)).LastOrDefault();
            if (lastResult is null) return;
            // Start number 0 means the existing rows have not been drawn, so the new row opens
            // race 1 in Red.
            if (lastResult.StartNumber == 0)
            {
                result.StartNumber = 1;
                result.Armband = Armbands.Red;
            }
            // A pair is complete once its inner-lane (even) armband is drawn: Red starts a pair,
            // White closes it.
            else if ((int)lastResult.Armband % 2 == 0)
            {
                result.StartNumber = lastResult.StartNumber + 1;
                result.Armband = Armbands.Red;
            }
            else
            {
                result.StartNumber = lastResult.StartNumber;
                result.Armband = Armbands.White;
            }
        }

        /// <summary>
        /// Drops rows without a competitor, refreshes the view, stores the draw through
        /// StartListCommandHandler and then clears DrawChanged.
        /// </summary>
        private void Save()
        {
            // The projection below reads x.Competitor.CompetitorId, so rows without a competitor
            // must be gone before it runs.
            Results.RemoveAll(x=>x.Competitor is null);
            // WPF refuses Refresh while a grid edit is open.
            if (!EditableResults.IsEditingItem && !EditableResults.IsAddingNew)
                EditableResults.Refresh();
            using (var peDb = _appContext.GetDbContext())
            {
                // The handler uses the same context as this using block, and the context is
                // disposed right after Handle returns.
                StartListCommandHandler startListCommandHandler = new StartListCommandHandler(peDb);
                startListCommandHandler.Handle(new SaveIndividualStartListCommand(_competitionId, Results.Select(x =>
                    new IndividualResult()
                    {
                        ResultId = x.ResultId,
                        StartNumber = x.StartNumber,
                        CompetitorId = x.Competitor.CompetitorId,
                        Armband = x.Armband
                    }).ToArray()));
            }
            // The confirmation is shown only after the handler returns; an exception from saving
            // skips it and leaves DrawChanged set.
            _dialogService.ShowNotification(_rm.GetString("SaveStartListConfirmationContent"), _rm.GetString("SaveStartListConfirmationTitle"), MessageBoxImage.Information);
            DrawChanged = false;
        }

        /// <summary>
        /// Deletion is refused while a grid edit is open. Rows whose stored result already has a
        /// status or laps are listed in a confirmation, and the rows are removed only if the user
        /// confirms.
        /// </summary>
        public void DeleteDraw(List<EditableIndividualResult> results)
        {
            string confirmationMessage = "";
            var deleteConfirmed = false;
            if (EditableResults.IsEditingItem || EditableResults.IsAddingNew)
            {
                _dialogService.ShowNotification(_rm.GetString("DeleteWhileEditingMBContent"),
                    _rm.GetString("DeleteWhileEditingMBTitle"), MessageBoxImage.Warning);
                return;
            }
            // Select is lazy here and is evaluated inside the Contains query below; rows not found
            // in the database add no line to the message.
            var ids = results.Select(x => x.ResultId);
            using (var db = _appContext.GetDbContext())
            {
                // Laps are loaded with Include so the Status and Laps test runs in memory after
                // ToList.
                foreach (var iResult in db.Set<IndividualResult>().Include(x=>x.Laps).Where(x => ids.Contains(x.ResultId)).ToList().Where(x => x.Status is not null || x.Laps.Any()))
                {
                    confirmationMessage += string.Format(_rm.GetString("DeleteDrawRowWithResultMessage"), iResult.StartNumber, iResult.StartLane) + "\n";
                }
            }
            if (!string.IsNullOrEmpty(confirmationMessage))
            {
                // deleteConfirmed is read right after this call returns, so removal depends on the
                // callback having run by then.
                _dialogService.ShowConfirmation(confirmationMessage,
                    _rm.GetString("DeleteDrawRowWithResultTitle"), MessageBoxImage.Question,
                    confirmation =>
                    {
                        deleteConfirmed = confirmation.Result == ButtonResult.Yes;
                    });
            }
            else
            {
                deleteConfirmed = true;
            }
            // Removing from Results and refreshing keeps the grid in step with the list it wraps.
            if (deleteConfirmed)
            {
                foreach (EditableIndividualResult result in results)
                {
                    Results.Remove(result);
                }
                EditableResults.Refresh();
                DrawChanged = true;
            }
        }
    }

    /// <summary>
    /// Editable grid row over IndividualResultData; property setters keep competitor, CNR, skater
    /// and country consistent.
    /// </summary>
    public class EditableIndividualResult : EditableBase<IndividualResultData>
    {
        /// <summary>
        /// Rows built with no initial values keep IsValid false, which disables the three commands
        /// while such a row is in Results.
        /// </summary>
        public EditableIndividualResult()
        {
        }
        /// <summary>
        /// Rows loaded from existing data start valid.
        /// </summary>
        public EditableIndividualResult(IndividualResultData initialValues) : base(initialValues)
        {
            IsValid = true;
        }

        public override void StoreChanges(IndividualResultData changes)
        {
        }

        public int StartNumber
        {
            get => EditableData.StartNumber;
            set => SetProperty(ref EditableData.StartNumber, value);
        }

        public Armbands Armband
        {
            get => EditableData.Armband;
            // The lane is derived from the armband, so a change here also notifies StartLane.
            set => SetProperty(ref EditableData.Armband, value, () =>
            {
                RaisePropertyChanged(nameof(StartLane));
            });
        }

        /// <summary>
        /// The lane is the Lanes value of the armband's integer value modulo 2, given as its
        /// database value.
        /// </summary>
        public string StartLane => DbEnum.GetDbValue((Lanes)((int)Armband % 2));

        private bool _isValid;

        public bool IsValid
        {
            get => _isValid;
            set => SetProperty(ref _isValid, value);
        }

        /// <summary>
        /// Empty when no skater or no country is set.
        /// </summary>
        public string Country => EditableData.Skater?.Country?.Code ?? "";

        /// <summary>
        /// Writes CNR and Skater on EditableData directly instead of through their setters, so the
        /// mutual clearing in those setters does not undo the values copied from the competitor.
        /// </summary>
        public IndividualCompetitor Competitor
        {
            get => EditableData.Competitor;
            set => SetProperty(ref EditableData.Competitor, value,
                () =>
                {
                    if(value is not null)
                    {
                        EditableData.CNR = value.CNR;
                        EditableData.Skater = value.Skater;
                    }
                    else
                    {
                        EditableData.CNR = null;
                        EditableData.Skater = null;
                    }
                    RaisePropertyChanged(nameof(CNR));
                    RaisePropertyChanged(nameof(Skater));
                    RaisePropertyChanged(nameof(Country));
                });
        }

        public int ResultId => EditableData.ResultId;

        public int? CNR
        {
            get => EditableData.CNR;
            // A typed CNR no longer matches the chosen skater, so the skater is cleared; no change
            // is raised for Skater or Country here.
            set => SetProperty(ref EditableData.CNR, value, () =>
            {
                EditableData.Skater = null;
            });
        }

        public Skater Skater
        {
            get => EditableData.Skater;
            // Choosing a skater directly clears the CNR and notifies CNR and Country so the bound
            // cells update.
            set => SetProperty(ref EditableData.Skater, value, () =>
            {
                EditableData.CNR = null;
                RaisePropertyChanged(nameof(CNR));
                RaisePropertyChanged(nameof(Country));
            });
        }
    }
}
