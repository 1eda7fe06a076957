// The start list
// scene, paged by pairs (start numbers) like ResultsViewModel pages its results.
using System.ComponentModel;
using System.Data.Entity;
using System.Resources;
using System.Windows.Data;
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure;
using FenraTor.Scoreboard.Interfaces;
using FenraTor.Scoreboard.Resources.I18N;

namespace FenraTor.Scoreboard.ViewModels.Scoreboard;

/// <summary>
/// Shows one page of the start list, and the start list is read from the database again on every
/// NextPage call.
/// </summary>
public class DrawViewModel : ViewModel
{
    private readonly IScoreboardAppContext _appContext;
    /// <summary>
    /// The rows are refilled in place, so the collection view built over them keeps serving the
    /// same list.
    /// </summary>
    private readonly BindingList<DrawRow> _rows = new();
    private string _competitionTitle;
    private int _activePage;
    private int _pageCount;

    public DrawViewModel(IScoreboardAppContext appContext)
    {
        _appContext = appContext;
        // With no context or controller the page size is 4, and any configured value below 1
        // becomes 1.
        PageSize = Math.Max(1, appContext?.ScoreboardController?.DrawPageSize ?? 4);
        DrawCollectionView = new BindingListCollectionView(_rows);
        NextPage(true);
    }

    public ICollectionView DrawCollectionView { get; }

    /// <summary>Pairs (start numbers) per page.</summary>
    public int PageSize { get; }

    public string CompetitionTitle { get => _competitionTitle; set => SetProperty(ref _competitionTitle, value); }

    public int PageCount { get => _pageCount; set { if (SetProperty(ref _pageCount, value)) RaisePropertyChanged(nameof(PageInfo)); } }

    public int ActivePage { get => _activePage; set { if (SetProperty(ref _activePage, value)) RaisePropertyChanged(nameof(PageInfo)); } }

    public string PageInfo => $"({ActivePage + 1}/{PageCount})";

    /// <summary>Re-reads the start list and shows the next page, wrapping to the first after the last.</summary>
    public void NextPage(bool firstPage = false)
    {
        var pairs = ReadDraw(out var title).GroupBy(x => x.StartNumber).ToArray();
        CompetitionTitle = title;
        // Decimal division keeps the remainder. For example, 9 pairs at size 4 give ceiling(2.25)
        // = 3 pages.
        PageCount = (int)Math.Ceiling((decimal)pairs.Length / PageSize);
        // The active page wraps round, so page 2 of 3 gives (2 + 1) % 3 = 0. With no pairs it
        // stays 0, which avoids a modulo by zero.
        ActivePage = firstPage || PageCount == 0 ? 0 : (ActivePage + 1) % PageCount;
        // List events are muted during the refill and then reset once, so the view refreshes a
        // single time rather than once per row.
        _rows.RaiseListChangedEvents = false;
        _rows.Clear();
        // Rows are grouped by start number, so a page always holds whole pairs; SelectMany
        // flattens the groups back into rows.
        foreach (var row in pairs.Skip(ActivePage * PageSize).Take(PageSize).SelectMany(x => x))
            _rows.Add(row);
        _rows.RaiseListChangedEvents = true;
        _rows.ResetBindings();
    }

    private DrawRow[] ReadDraw(out string title)
    {
        title = null;
        // With no competition selected the page list is empty and the title stays null.
        if (_appContext.SelectedCompetition?.CompetitionId is not { } competitionId) return [];
        using var context = _appContext.GetDbContext();
        var competition = context.Set<Competition>().Include(x => x.Event).SingleOrDefault(x => x.CompetitionId == competitionId);
        if (competition is null) return [];
        // If the resource template is missing, "{0}" is used instead and gives the competition's
        // string form; the result is upper-cased.
        title = string.Format(new ResourceManager(typeof(Strings)).GetString("DrawTitleTemplate") ?? "{0}", competition).ToUpper();
        // Competitors are loaded first so each result's Competitor finds its skater attached.
        context.Set<IndividualCompetitor>().Include(x => x.Skater)
            .Where(x => x.Results.Any(r => r.CompetitionId == competitionId)).Load();
        // Team competitors are loaded for the same reason, so team results also find their
        // competitor attached.
        context.Set<TeamCompetitor>().Where(x => x.Results.Any(r => r.CompetitionId == competitionId)).Load();
        // Rows are built after ToList because the DrawRow constructor cannot be translated to SQL;
        // they are then sorted by start number and then by armband.
        return context.Set<Result>().Include(x => x.Competitor)
            .Where(x => x.CompetitionId == competitionId)
            .ToList()
            .Select(x => new DrawRow(x, competition.Event.IsNational))
            .OrderBy(x => x.StartNumber).ThenBy(x => x.Armband)
            .ToArray();
    }
}

/// <summary>One skater or team of the start list.</summary>
internal class DrawRow(Result result, bool isNational) : ResultListItem(result, isNational)
{
    public int StartNumber { get; } = result.StartNumber;
    /// <summary>
    /// The armband comes from an individual or team result, and any other result type falls back to
    /// the enum's default.
    /// </summary>
    public Armbands Armband { get; } = result is IndividualResult ir ? ir.Armband : result is TeamResult tr ? tr.Armband : default;
    public bool IsTeam { get; } = result.Competitor is TeamCompetitor;
}
