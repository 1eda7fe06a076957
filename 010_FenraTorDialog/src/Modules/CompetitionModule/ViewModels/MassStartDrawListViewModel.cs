/*
 * Backs the mass-start draw editor. The constructor loads the competition, its eligible
 * competitors and the saved start list into editable rows shown through a ListCollectionView. Each
 * row is subscribed to, so changes to IsValid or Competitor recount valid rows, update the
 * elimination start-count check and re-evaluate the Save and cap-number commands. Save drops rows
 * without a competitor and writes the rest through a start-list command handler. DeleteDraw asks
 * before removing rows that already have a status or laps recorded.
 */
using Prism.Commands;
using Prism.Services.Dialogs;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.Dialog.CommandHandlers;
using FenraTor.Dialog.Commands;
using FenraTor.Dialog.Modules.CompetitionModule.Views;
using FenraTor.Infrastructure;
using FenraTor.Infrastructure.Controls.MessageBox;
using FenraTor.Infrastructure.Interfaces;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Entity;
using System.Linq;
using System.Windows.Data;
using Prism.Common;
using Prism.Mvvm;

namespace FenraTor.Dialog.Modules.CompetitionModule.ViewModels;

public class MassStartDrawListViewModel : ViewModel, IDrawChanged
{
    private readonly IFenraTorContext _appContext;

    private readonly int _competitionId;

    private readonly IDialogService _dialogService;

    /// <summary>
    /// Event competitors filtered by category and ordered by CNR. A saved row whose competitor is
    /// not in this list gets a null Competitor.
    /// </summary>
    internal readonly List<IndividualCompetitor> Competitors;

    private bool _drawChanged;

    private int _currentValidResultCount;

    private readonly System.Resources.ResourceManager _rm;

    /// <summary>
    /// Skaters of those competitors, which GetSkaterCollection uses as the pool offered to each
    /// row.
    /// </summary>
    private readonly List<Skater> _skaters;

    internal readonly List<EditableMassStartResult> Results;

    public MassStartDrawListViewModel(IFenraTorContext appContext, int competitionId, IDialogService dialogService)
    {
        _appContext = appContext;
        _competitionId = competitionId;
        _dialogService = dialogService;
        _rm = new System.Resources.ResourceManager(typeof(Resources.I18N.Strings));
        using (var db = _appContext.GetDbContext())
        {
            var competition = db.Set<Competition>().Include(x => x.EliminationConfiguration).First(x => x.CompetitionId == competitionId);
            IsEliminationRace = competition.Distance.DistanceId == Distance.MS_ELIM;
            ConfiguredStartingSkaterCount = competition.EliminationConfiguration?.StartingSkaterCount ?? 0;
            // As in the individual draw: a mixed competition takes every individual competitor of
            // the event, any other only those whose gender matches the category.
            var genderDbValue = FenraTor.DAL.DbEnum.GetDbValue(competition.Category);
            // The null-conditional operator can't appear in an expression tree, so the gender
            // filter runs in memory after the first ToList.
            Competitors = db.Set<IndividualCompetitor>().Include(x => x.Skater)
                .Where(x => x.EventId == competition.EventId).ToList()
                .Where(x => competition.Category == Categories.Mixed || x.Skater?.GenderDbValue == genderDbValue)
                .OrderBy(x => x.CNR).ToList();
            _skaters = Competitors.Where(x => x.Skater != null).Select(x => x.Skater).ToList();
            // Saved rows are sorted by start number, then cap number, and each is matched to a
            // competitor by id.
            Results = db.Set<MassStartResult>().Where(x => x.CompetitionId == competitionId).ToList()
                .OrderBy(x => x.StartNumber).ThenBy(x => x.CapNumber)
                .Select(x =>
                {
                    var competitor = Competitors.FirstOrDefault(c => c.CompetitorId == x.CompetitorId);
                    return new EditableMassStartResult(new MassStartResultData
                    {
                        ResultId = x.ResultId,
                        StartNumber = x.StartNumber,
                        CapNumber = x.CapNumber,
                        CNR = competitor?.CNR,
                        Competitor = competitor,
                        Skater = competitor?.Skater
                    });
                }).ToList();
        }
        Results.ForEach(TrackResult);
        EditableResults = new ListCollectionView(Results);
        SaveCommand = new DelegateCommand(Save, () => Results.All(x => x.IsValid));
        // Requires at least one row because DistributeCapNumbers takes the Min of the cap numbers,
        // which throws on an empty sequence.
        CapNumberCommand = new DelegateCommand(DistributeCapNumbers, () => Results.Any() && Results.All(x => x.IsValid));
        RefreshStartListCount();
        DrawChanged = false;
    }

    private void ReorderStartNumbers()
    {
        var resultsByStartNumber = Results
            .Where(x => x.Competitor != null)
            .OrderBy(x => x.StartNumber)
            .ToList();

        for (int i = 0; i < resultsByStartNumber.Count; i++)
        {
            resultsByStartNumber[i].StartNumber = i + 1;
        }
    }

    public DelegateCommand SaveCommand { get; }

    public DelegateCommand CapNumberCommand { get; }

    public ListCollectionView EditableResults { get; }

    public bool IsEliminationRace { get; }

    public int ConfiguredStartingSkaterCount { get; }

    public int CurrentValidResultCount
    {
        get => _currentValidResultCount;
        private set => SetProperty(ref _currentValidResultCount, value);
    }

    /// <summary>
    /// Only elimination races check the count. For example, 20 configured starters with 18 valid
    /// rows gives true, and a non-elimination race always gives false.
    /// </summary>
    public bool HasStartListMismatch => IsEliminationRace && ConfiguredStartingSkaterCount != CurrentValidResultCount;

    public ListCollectionView GetSkaterCollection(EditableMassStartResult currentResult)
    {
        // A new view is built on each call, over whatever DrawCandidateFilter.GetAvailable returns
        // for this row from the skater pool and the current rows.
        return new ListCollectionView(DrawCandidateFilter.GetAvailable(_skaters, Results, currentResult, result => result.Skater));
    }

    public bool DrawChanged
    {
        get => _drawChanged;
        private set => SetProperty(ref _drawChanged, value);
    }

    /// <summary>
    /// Lets other code flag the draw as changed, and recounts valid rows at the same time.
    /// </summary>
    public void SetDrawChanged()
    {
        DrawChanged = true;
        RefreshStartListCount();
    }

    public void InitializeResult(EditableMassStartResult result)
    {
        // Subscribed first so the new row takes part in the counts and command checks.
        TrackResult(result);

        var lastResult = Results
            .OrderBy(x => x.StartNumber)
            .ThenBy(x => x.CapNumber)
            .LastOrDefault();

        if (lastResult == null)
        {
            return;
        }

        // Continues after the last row in start-then-cap order, so a last row at start 12, cap 15
        // gives the new row 13 and 16. With no rows at all, the numbers are left as they are.
        result.StartNumber = lastResult.StartNumber + 1;
        result.CapNumber = lastResult.CapNumber + 1;
    }

    private void Save()
    {
        // Rows without a competitor are dropped from the list itself, not just from the save, so
        // each row projected below has a Competitor to take the id from.
        Results.RemoveAll(x => x.Competitor == null);
        // WPF refuses Refresh while a grid edit is open.
        if (!EditableResults.IsEditingItem && !EditableResults.IsAddingNew)
            EditableResults.Refresh();

        using (var db = _appContext.GetDbContext())
        {
            var handler = new StartListCommandHandler(db);

            handler.Handle(new SaveMassStartStartListCommand(_competitionId, Results.Select(x => new MassStartResult()
            {
                ResultId = x.ResultId,
                StartNumber = x.StartNumber,
                CompetitorId = x.Competitor.CompetitorId,
                CapNumber = x.CapNumber
            }).ToArray()));
        }
        _dialogService.ShowNotification(
            _rm.GetString("SaveStartListConfirmationContent"),
            _rm.GetString("SaveStartListConfirmationTitle"),
            MessageBoxImage.Information);

        DrawChanged = false;
        RefreshStartListCount();
    }

    public void DeleteDraw(List<EditableMassStartResult> results)
    {
        string confirmMessage = "";
        bool deleteConfirmed = false;

        // Deleting is refused while a grid row is being edited or added, because the view is
        // refreshed after removal.
        if (EditableResults.IsEditingItem || EditableResults.IsAddingNew)
        {
            _dialogService.ShowNotification(
                _rm.GetString("DeleteWhileEditingMBContent"),
                _rm.GetString("DeleteWhileEditingMBTitle"),
                MessageBoxImage.Error);
            return;
        }

        var ids = results.Select(x => x.ResultId);

        using (var db = _appContext.GetDbContext())
        {
            // Laps are included so the in-memory Any check sees them. Only stored rows with a
            // status or at least one lap need confirmation, and each adds one line naming its
            // start and cap number.
            foreach (var massStartResult in db.Set<MassStartResult>().Include(x => x.Laps).Where(x => ids.Contains(x.ResultId)).ToList().Where(x => x.Status.HasValue || x.Laps.Any()))
            {
                confirmMessage += string.Format(_rm.GetString("DeleteDrawRowWithResultMessage"), massStartResult.StartNumber,
                        massStartResult.CapNumber) +
                                  "\n";
            }
        }

        if (!string.IsNullOrEmpty(confirmMessage))
        {

            // deleteConfirmed is read right after this call, so the deletion depends on the
            // callback having run by then.
            _dialogService.ShowConfirmation(confirmMessage, _rm.GetString("DeleteDrawRowWithResultTitle"), MessageBoxImage.Warning, confirmation =>
            {
                deleteConfirmed = confirmation.Result == ButtonResult.Yes;
            });
        }
        else
        {
            // When none of the selected rows has recorded results, they are deleted without
            // asking.
            deleteConfirmed = true;
        }


        if (deleteConfirmed)
        {
            foreach (EditableMassStartResult massStartResult in results)
            {
                // Unsubscribed before removal so later changes on a removed row no longer trigger
                // recounts.
                massStartResult.PropertyChanged -= ResultOnPropertyChanged;

                Results.Remove(massStartResult);
            }

            EditableResults.Refresh();
            DrawChanged = true;
            RefreshStartListCount();
        }
    }

    private void RefreshStartListCount()
    {
        CurrentValidResultCount = CountValidResults(Results);
        // HasStartListMismatch is computed from the count, so its change notice is raised by hand.
        RaisePropertyChanged(nameof(HasStartListMismatch));
    }

    internal static int CountValidResults(IEnumerable<EditableMassStartResult> results)
    {
        // A row counts only if it is valid and has a competitor, so three valid rows, one of them
        // without a competitor, count as 2.
        return results.Count(x => x.IsValid && x.Competitor != null);
    }

    private void TrackResult(EditableMassStartResult result)
    {
        // Removing before adding leaves exactly one subscription even when a row is tracked twice.
        result.PropertyChanged -= ResultOnPropertyChanged;
        result.PropertyChanged += ResultOnPropertyChanged;
    }

    private void ResultOnPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Only these two properties affect the valid count and the commands' CanExecute results.
        if (e.PropertyName != nameof(EditableMassStartResult.IsValid)
            && e.PropertyName != nameof(EditableMassStartResult.Competitor))
        {
            return;
        }

        RefreshStartListCount();
        SaveCommand.RaiseCanExecuteChanged();
        CapNumberCommand.RaiseCanExecuteChanged();
    }

    private void DistributeCapNumbers()
    {
        var parameters = new DialogParameters();
        // The dialog opens at the lowest current cap number and returns the chosen start under the
        // same key.
        parameters.Add("startAtCap", Results.Min(x => x.CapNumber));

        _dialogService.ShowDialog("CapNumberDistributionViewModel", parameters,
            dialogResult =>
            {
                if (dialogResult.Result == ButtonResult.OK)
                {
                    var newCapNumber = dialogResult.Parameters.GetValue<int>("startAtCap");

                    // Caps are reassigned consecutively in start-number order, so a start of 5
                    // with three rows gives caps 5, 6 and 7 whatever their old caps were.
                    foreach (EditableMassStartResult result in Results.OrderBy(x => x.StartNumber))
                    {
                        result.BeginEdit();
                        result.CapNumber = newCapNumber++;
                        result.EndEdit();
                    }

                    DrawChanged = true;
                }
            });
    }
}
