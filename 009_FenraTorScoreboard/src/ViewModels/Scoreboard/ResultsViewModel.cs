/*
 * Shows one competition's results on a scoreboard as a paged list that rotates through pages. With
 * live results off, each page turn reads the finished results again on the calling thread. With
 * live results on, a six-second dispatcher timer starts background reads. A read is skipped when
 * the competition's (ResultId, Modified) snapshot has not changed. A generation counter, bumped on
 * mode or selection changes and on dispose, makes any read still in flight discard its result.
 */
using System;
using System.ComponentModel;
using System.Data.Entity;
using System.Linq;
using System.Resources;
using System.Threading.Tasks;
using System.Windows.Data;
using System.Windows.Threading;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure;
using FenraTor.Infrastructure.Extensions;
using FenraTor.Scoreboard.Resources.I18N;
using FenraTor.Scoreboard.Interfaces;

namespace FenraTor.Scoreboard.ViewModels.Scoreboard;

public class ResultsViewModel : ViewModel, IDisposable
{
    private int _activePage;
    private readonly IScoreboardAppContext _appContext;
    private string _competitionTitle;
    private readonly DispatcherTimer _refreshTimer;
    private readonly ResourceManager _resources = new(typeof(Strings));
    private readonly BindingList<ResultListItem> _results = new();
    private ResultsData _data;
    private int _generation;
    private bool _disposed;
    private bool _isNational;
    private int _pageCount;
    private Task _refreshTask = Task.CompletedTask;

    public ResultsViewModel(IScoreboardAppContext appContext)
    {
        _appContext = appContext;
        // Falls back to 8 when there is no controller, and is clamped to at least 1 so the
        // page-count division in DisplayPage never divides by zero.
        PageSize = Math.Max(1, _appContext?.ScoreboardController?.ResultPageSize ?? 8);
        ResultsCollectionView = new BindingListCollectionView(_results);
        _refreshTimer = new(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromSeconds(6)
        };

        _refreshTimer.Tick += OnRefreshTimerTick;
        _appContext.PropertyChanged += OnAppContextChanged;
        UpdateRefreshTimer();

        // Live mode starts a refresh without awaiting it; otherwise finished results load now and
        // the first page is shown.
        if (_appContext.LiveResultsEnabled)
        {
            _ = RefreshAsync();
        }
        else
        {
            ReloadPage(true, false);
        }
    }

    public ICollectionView ResultsCollectionView { get; }

    public string CompetitionTitle
    {
        get => _competitionTitle;
        set => SetProperty(ref _competitionTitle, value);
    }

    public int PageSize { get; }

    public int PageCount
    {
        get => _pageCount;
        set
        {
            if (SetProperty(ref _pageCount, value))
            {
                RaisePropertyChanged(nameof(PageInfo));
            }
        }
    }

    public int ActivePage
    {
        get => _activePage;
        set
        {
            if (SetProperty(ref _activePage, value))
            {
                RaisePropertyChanged(nameof(PageInfo));
            }
        }
    }

    public bool IsNational
    {
        get => _isNational;
        set => SetProperty(ref _isNational, value);
    }

    public string PageInfo => $"({ActivePage + 1}/{PageCount})";

    /// <summary>
    /// A true firstPage returns to page 0; otherwise the page advances with wrap-around. In live
    /// mode nothing is read: only the cached data is paged, and only if it belongs to the selected
    /// competition.
    /// </summary>
    public void NextPage(bool firstPage = false)
    {
        if (_disposed || _appContext.SelectedCompetition?.CompetitionId is not { } competitionId)
        {
            return;
        }

        if (!_appContext.LiveResultsEnabled)
        {
            ReloadPage(firstPage, !firstPage);
        }
        else if (_data?.CompetitionId == competitionId)
        {
            DisplayPage(firstPage, !firstPage);
        }
    }

    private void ReloadPage(bool firstPage, bool advance)
    {
        // With no selected competition the data becomes null, which DisplayPage shows as an empty
        // list.
        _data = _appContext.SelectedCompetition?.CompetitionId is { } competitionId
            ? ReadResults(competitionId, false)
            : null;

        DisplayPage(firstPage, advance);
    }

    private ResultsData ReadResults(int competitionId, bool live, (int ResultId, DateTime Modified)[] previousVersion = null)
    {
        using var context = _appContext.GetDbContext();
        var results = context.Set<Result>()
            .Where(result => result.CompetitionId == competitionId);
        // The snapshot is a change token, ordered by ResultId so that two reads of unchanged rows
        // compare equal; non-live reads build none.
        var version = live ? results
            .OrderBy(result => result.ResultId)
            .Select(result => new { result.ResultId, result.Modified })
            .ToList()
            .Select(result => (result.ResultId, result.Modified))
            .ToArray() : null;

        // A null return means unchanged, which RefreshCompetitionAsync treats as nothing to do.
        if (previousVersion is not null && previousVersion.SequenceEqual(version)) return null;

        var competition = context.Set<Competition>()
            .Include(x => x.Event)
            .SingleOrDefault(x => x.CompetitionId == competitionId);

        if (competition is null)
        {
            // A missing competition still yields data with no rows and no title, but keeps the
            // snapshot so the next refresh can compare against it.
            return new(competitionId, null, false, [], version);
        }

        var isNational = competition.Event.IsNational;

        string title = string.Format(_resources.GetString("ResultsTitleTemplate"), competition).ToUpper();

        // Competitors (individual ones with their skaters) are loaded into this same context so
        // that the results loaded below see them through their navigation properties before the
        // context is disposed.
        context.Set<IndividualCompetitor>()
            .Include(x => x.Skater)
            .Where(x => x.Results.Any(r => r.CompetitionId == competitionId))
            .Load();

        context.Set<TeamCompetitor>()
            .Where(x => x.Results.Any(r => r.CompetitionId == competitionId))
            .Load();

        // Non-live reads keep only results with a Status. Unranked rows sort after ranked ones
        // through int.MaxValue, then rows are ordered by status and time.
        var loadedResults = results
            .Include(x => x.Competitor)
            .Where(x => live || x.Status != null)
            .OrderBy(x => x.Rank ?? int.MaxValue)
            .ThenBy(x => x.Status)
            .ThenBy(x => x.Time)
            .ToList();
        var sortedResults = loadedResults
            .Where(x => x.Status.HasValue);

        if (live)
        {
            // Live reads append results without a Status after all finished ones, ordered by start
            // number, armband, then id. For example, start numbers 5 and 3 show as 3 then 5.
            sortedResults = sortedResults.Concat(loadedResults
                .Where(x => x.Status is null)
                .OrderBy(x => x.StartNumber)
                .ThenBy(x => x is IndividualResult ir ? ir.ArmbandDbValue : x is TeamResult tr ? tr.ArmbandDbValue : 0)
                .ThenBy(x => x.ResultId));
        }

        var rows = sortedResults
            .Select(x => new ResultListItem(x, isNational))
            .ToArray();

        // Rows whose times display identically form a tie. For example, two rows showing the same
        // time both get HasTiebreak; a lone time gets none.
        foreach (var orderGroup in rows
            .Where(row => row.Status.HasValue && row.Time.HasValue)
            .GroupBy(row => row.Time.Value.ToDisplayTime()))
        {
            if (orderGroup.Skip(1).Any())
            {
                foreach (var row in orderGroup)
                {
                    row.HasTiebreak = true;
                }
            }
        }

        return new(competitionId, title, isNational, rows, version);
    }

    private void DisplayPage(bool firstPage, bool advance)
    {
        CompetitionTitle = _data?.Title;
        IsNational = _data?.IsNational ?? false;
        var rows = _data?.Rows ?? [];
        // For example, 17 rows at PageSize 8 give 3 pages, and no rows give 0.
        PageCount = (int)Math.Ceiling((decimal)rows.Length / PageSize);

        if (firstPage || PageCount == 0)
        {
            ActivePage = 0;
        }
        else if (advance)
        {
            // Wraps around: with 3 pages, advancing from page 2 returns to page 0.
            ActivePage = (ActivePage + 1) % PageCount;
        }
        else
        {
            // Keeps the current page unless the data shrank. For example, page 2 with only 2 pages
            // left becomes page 1.
            ActivePage = Math.Min(ActivePage, PageCount - 1);
        }

        var pageRows = rows
            .Skip(ActivePage * PageSize)
            .Take(PageSize);

        // Per-item notifications are suppressed so the bound view rebuilds once, on the reset
        // below, rather than once per row.
        _results.RaiseListChangedEvents = false;
        _results.Clear();

        foreach (var row in pageRows)
        {
            _results.Add(row);
        }

        _results.RaiseListChangedEvents = true;
        _results.ResetBindings();
    }

    private void OnAppContextChanged(object sender, PropertyChangedEventArgs args)
    {
        var selectionChanged = args.PropertyName is nameof(_appContext.SelectedCompetition);
        // Only a change of live mode, or a new competition while live, matters here. A selection
        // change in non-live mode is picked up by the next NextPage reload.
        if (args.PropertyName is not nameof(_appContext.LiveResultsEnabled) && !(selectionChanged && _appContext.LiveResultsEnabled))
        {
            return;
        }

        // Any refresh already in flight captured the old generation and will drop its result.
        _generation++;
        UpdateRefreshTimer();

        if (!_appContext.LiveResultsEnabled)
        {
            if (_data?.Version is not null)
            {
                // Leaving live mode drops the statusless rows that only live reads include, and
                // clears the snapshot so the data matches a non-live read.
                _data = _data with
                {
                    Rows = _data.Rows.Where(row => row.Status.HasValue).ToArray(),
                    Version = null
                };
            }

            DisplayPage(false, false);
            return;
        }

        if (_data?.CompetitionId != _appContext.SelectedCompetition?.CompetitionId)
        {
            // Clears the old competition's rows right away instead of leaving them up until the
            // background read completes.
            _data = null;
            DisplayPage(true, false);
        }

        _ = RefreshAsync();
    }

    private void UpdateRefreshTimer() => _refreshTimer.IsEnabled = _appContext.LiveResultsEnabled && _appContext.SelectedCompetition is not null;

    private async void OnRefreshTimerTick(object sender, EventArgs e) => await RefreshAsync();

    /// <summary>
    /// Any other controller counts as revision 0. A null revision from the scoreboard blocks
    /// refreshes in RefreshAsync.
    /// </summary>
    private int? IdleRaceRevision => _appContext.ScoreboardController is ScoreboardViewModel scoreboard ? scoreboard.IdleRaceRevision : 0;

    internal Task RefreshAsync()
    {
        if (_disposed || !_appContext.LiveResultsEnabled || _appContext.SelectedCompetition?.CompetitionId is not { } competitionId || IdleRaceRevision is not { } idleRaceRevision)
        {
            return Task.CompletedTask;
        }

        // Only one refresh runs at a time; callers arriving meanwhile get the running task instead
        // of starting a second read.
        if (_refreshTask.IsCompleted)
        {
            _refreshTask = RefreshCompetitionAsync(competitionId, _generation, idleRaceRevision, _data?.Version);
        }

        return _refreshTask;
    }

    private async Task RefreshCompetitionAsync(int competitionId, int generation, int idleRaceRevision, (int ResultId, DateTime Modified)[] version)
    {
        try
        {
            // The database read runs on the thread pool. The continuation resumes on the caller's
            // synchronization context, which is the dispatcher when started from the UI, where
            // _data and the bound list are updated.
            var data = await Task.Run(() => ReadResults(competitionId, true, version));
            // Discards the result when nothing changed, when the mode, selection or disposal
            // bumped the generation, or when the idle race revision moved during the read.
            if (data is null || generation != _generation || idleRaceRevision != IdleRaceRevision) return;

            _data = data;
            DisplayPage(false, false);
        }
        catch (Exception exception)
        {
            // Failures are logged and swallowed so that later timer ticks keep trying.
            FenraTorEventSource.Log.Error($"Scoreboard Results refresh failed: {exception}");
        }
    }

    public void Dispose()
    {
        // Repeated calls do nothing. After the first call, RefreshAsync and NextPage return early
        // and the bumped generation voids any read in flight.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _generation++;
        _appContext.PropertyChanged -= OnAppContextChanged;
        _refreshTimer.Stop();
        _refreshTimer.Tick -= OnRefreshTimerTick;
    }

    /// <summary>
    /// Version is null for non-live data and serves as the change token for live reads.
    /// </summary>
    private sealed record ResultsData(
        int CompetitionId,
        string Title,
        bool IsNational,
        ResultListItem[] Rows,
        (int ResultId, DateTime Modified)[] Version);
}
