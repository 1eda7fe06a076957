/*
 * Lets a dialog edit which transponders the individual starters of one competition carry.
 * OnDialogOpened fixes the competition id and Load fills competitors, start order, transponders
 * and existing assignments from a single context. Generate orders the starters and replaces all
 * rows through BuildAssignments, asking first when the number of sets differs from the number of
 * starters. Save rewrites every assignment of the competition, while Cancel asks before closing
 * only if _changed shows the rows were touched since the last load or save.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Linq;
using System.Resources;
using Prism.Commands;
using Prism.Services.Dialogs;
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure;
using FenraTor.Infrastructure.Controls.MessageBox;
using FenraTor.Infrastructure.Interfaces;

namespace FenraTor.Dialog.Modules.CompetitionModule.ViewModels;

/// <summary>
/// Assigns transponders to the starters of the selected competition, by hand (CNR and transponder
/// id per row) or generated: starters in CNR (or start) order get the transponder sets, every
/// transponder sharing a number, from "start from" on.
/// </summary>
public class AssignTranspondersViewModel : ViewModel, IDialogAware
{
    private readonly IFenraTorContext _appContext;
    private readonly IDialogService _dialogService;
    private readonly ResourceManager _rm = new(typeof(Resources.I18N.Strings));
    private int _competitionId;
    private bool _assignByCnr = true;
    private int _startFrom = 1;
    /// <summary>
    /// This flag is set by any change to the collection or by SetChanged, and cleared at the end of
    /// Load and after Save.
    /// </summary>
    private bool _changed;
    private string _title;

    public AssignTranspondersViewModel(IFenraTorContext appContext, IDialogService dialogService)
    {
        _appContext = appContext;
        _dialogService = dialogService;
        GenerateCommand = new DelegateCommand(Generate);
        SaveCommand = new DelegateCommand(Save);
        CancelCommand = new DelegateCommand(Cancel);
        // Clear and Add in Load also fire this, which is why Load resets the flag when it
        // finishes.
        Assignments.CollectionChanged += (_, _) => _changed = true;
    }

    // Refilled in place, so views holding these lists see the loaded items.
    public List<IndividualCompetitor> Competitors { get; } = new();
    public List<Transponder> Transponders { get; } = new();
    public ObservableCollection<EditableTransponderAssignment> Assignments { get; } = new();

    public DelegateCommand GenerateCommand { get; }
    public DelegateCommand SaveCommand { get; }
    public DelegateCommand CancelCommand { get; }

    public bool AssignByCnr
    {
        get => _assignByCnr;
        set => SetProperty(ref _assignByCnr, value);
    }

    public int StartFrom
    {
        get => _startFrom;
        set => SetProperty(ref _startFrom, value);
    }

    /// <summary>Rows edited in the grid mark the assignment as changed.</summary>
    public void SetChanged() => _changed = true;

    private void Load()
    {
        using var db = _appContext.GetDbContext();
        var results = db.Set<Result>().Include(x => x.Competitor).Where(x => x.CompetitionId == _competitionId).ToList();
        Competitors.Clear();
        // Distinct works on references, and one context gives one instance per competitor. Team
        // competitors are dropped by OfType.
        Competitors.AddRange(results.Select(x => x.Competitor).OfType<IndividualCompetitor>().Distinct());
        var ids = Competitors.Select(x => x.CompetitorId).ToList();
        // Loaded into the same context, so the competitors above get their skaters.
        db.Set<IndividualCompetitor>().Include(x => x.Skater).Where(x => ids.Contains(x.CompetitorId)).Load();
        // Each competitor maps to the lowest start number among its results. For example, results
        // with start numbers 5 and 3 give 3.
        StartOrder = results.Where(x => x.Competitor is IndividualCompetitor).GroupBy(x => x.CompetitorId)
            .ToDictionary(x => x.Key, x => x.Min(r => r.StartNumber));
        Transponders.Clear();
        Transponders.AddRange(db.Set<Transponder>().ToList());
        Assignments.Clear();
        foreach (var assignment in db.Set<TransponderAssignment>().Where(x => x.CompetitionId == _competitionId).ToList())
            Assignments.Add(new EditableTransponderAssignment
            {
                Competitor = Competitors.FirstOrDefault(x => x.CompetitorId == assignment.CompetitorId),
                Transponder = Transponders.FirstOrDefault(x => x.TransponderId == assignment.TransponderId)
            });
        // The flag is reset because the Clear and Add calls above marked the rows as changed.
        _changed = false;
    }

    private Dictionary<int, int> StartOrder { get; set; } = new();

    /// <summary>
    /// The rows the generator makes: the n-th starter gets the n-th transponder set whose number
    /// is at least <paramref name="startFrom"/>.
    /// </summary>
    internal static List<EditableTransponderAssignment> BuildAssignments(IEnumerable<IndividualCompetitor> starters,
        IEnumerable<Transponder> transponders, int startFrom, out int setCount)
    {
        // Transponders with a null number fail the comparison, so .Value is safe here. For
        // example, startFrom 3 with numbers 1, 3, 3 and 4 gives the sets {3, 3} and {4}, each
        // ordered by Position.
        var sets = transponders.Where(x => x.Number >= startFrom).GroupBy(x => x.Number.Value).OrderBy(x => x.Key)
            .Select(x => x.OrderBy(t => t.Position).ToList()).ToList();
        setCount = sets.Count;
        var rows = new List<EditableTransponderAssignment>();
        // Zip stops at the shorter sequence. With 3 starters and 2 sets only the first two
        // starters get rows, and any spare sets stay unused.
        foreach (var (starter, set) in starters.Zip(sets))
            rows.AddRange(set.Select(t => new EditableTransponderAssignment { Competitor = starter, Transponder = t }));
        return rows;
    }

    private void Generate()
    {
        // In start order, starters without a start number sort last through int.MaxValue, and ties
        // are broken by CNR.
        var starters = (AssignByCnr
            ? Competitors.OrderBy(x => x.CNR)
            : Competitors.OrderBy(x => StartOrder.TryGetValue(x.CompetitorId, out var n) ? n : int.MaxValue).ThenBy(x => x.CNR)).ToList();
        var rows = BuildAssignments(starters, Transponders, StartFrom, out var setCount);
        void Apply()
        {
            Assignments.Clear();
            Assignments.AddRange(rows);
        }
        // When the counts match the rows are replaced at once; otherwise they change only if the
        // user answers Yes, and any other answer leaves the current rows as they are.
        if (setCount == starters.Count)
        {
            Apply();
            return;
        }
        _dialogService.ShowConfirmation(_rm.GetString("TransponderSetCountWarningMessage"), _rm.GetString("TransponderSetCountWarningTitle"),
            MessageBoxImage.Question, result =>
            {
                if (result.Result == ButtonResult.Yes) Apply();
            });
    }

    private void Save()
    {
        using (var db = _appContext.GetDbContext())
        {
            var set = db.Set<TransponderAssignment>();
            // Every stored row of the competition is deleted and the current rows are added back,
            // all in the single SaveChanges call below.
            set.RemoveRange(set.Where(x => x.CompetitionId == _competitionId));
            // A transponder is stored once per competitor; incomplete rows are not stored.
            foreach (var row in Assignments.Where(x => x.IsComplete).GroupBy(x => (x.Competitor.CompetitorId, x.Transponder.TransponderId)))
                set.Add(new TransponderAssignment { CompetitionId = _competitionId, CompetitorId = row.Key.CompetitorId, TransponderId = row.Key.TransponderId });
            db.SaveChanges();
        }
        _changed = false;
        RequestClose?.Invoke(new DialogResult(ButtonResult.OK));
    }

    private void Cancel()
    {
        if (!_changed)
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
            return;
        }
        _dialogService.ShowConfirmation(_rm.GetString("SaveTransponderAssignementConfirmationContent"),
            _rm.GetString("SaveTransponderAssignementConfirmationTitle"), MessageBoxImage.Question, result =>
            {
                // Yes closes the dialog without saving; any other answer keeps it open with the
                // edits intact.
                if (result.Result == ButtonResult.Yes) RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
            });
    }

    public bool CanCloseDialog() => true;

    public void OnDialogClosed()
    {
    }

    public void OnDialogOpened(IDialogParameters parameters)
    {
        Title = parameters.GetValue<string>("title");
        // Without a competition in the parameters or the app context the id is 0.
        _competitionId = parameters.ContainsKey("competitionId")
            ? parameters.GetValue<int>("competitionId")
            : _appContext.SelectedCompetition?.CompetitionId ?? 0;
        Load();
    }

    public string Title
    {
        get => _title;
        set => SetProperty(ref _title, value);
    }

    public event Action<IDialogResult> RequestClose;
}
