using System.ComponentModel;
using System.Data.Entity;
using System.Windows.Data;
using System.Windows.Threading;
using Prism.Mvvm;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure.Extensions;
using FenraTor.Port.Concrete.Protocols.Scg;
using FenraTor.Scoreboard.Interfaces;
using FenraTor.Scoreboard.Models;

namespace FenraTor.Scoreboard.ViewModels.Scoreboard;

/// <summary>
/// Refreshes the Scoreboard Top 5 of a running single pair. A timed run has no incremental results, so
/// the result set is read from the database on a timer while the pair is on the track.
/// </summary>
internal sealed class TimingTopFive : BindableBase, IDisposable
{
    private readonly IScoreboardAppContext _appContext;
    private readonly bool _isNational;
    private readonly DispatcherTimer _timer;
    private readonly BindingList<ResultListItem> _results = new();
    private readonly Dictionary<int, (int Start, int Armband)> _slots = new();
    private int? _competitionId;
    private bool _singlePair;
    private bool _disposed;
    private int _generation;
    private int? _refreshingGeneration;
    private CancellationTokenSource _cancellation = new();
    private int[] _activeCompetitors = Array.Empty<int>();

    public TimingTopFive(IScoreboardAppContext appContext, bool isNational)
    {
        _appContext = appContext;
        _isNational = isNational;
        Results = new BindingListCollectionView(_results);
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += OnTimer;
    }

    public System.ComponentModel.ICollectionView Results { get; }

    internal bool IsSinglePair => _singlePair;

    public bool ShowTopFive => _singlePair && _results.Count > 0;

    public void Update(Competition competition, RunningTimeMessage message)
    {
        if (_disposed)
        {
            return;
        }

        if (_competitionId != competition?.CompetitionId)
        {
            Reset();
            _competitionId = competition?.CompetitionId;
        }

        if (competition is null
            || competition.Distance.DistanceType != DistanceType.IndividualDistance
            || _appContext.ScoreboardController is ScoreboardViewModel { Layout: ScoreboardLayout.Small })
        {
            SetSinglePair(false);
            return;
        }

        // Sorting and removing duplicates means the same skaters in a different order, or
        // repeated, do not count as a composition change.
        var active = (message.ActiveCompetitors ?? Array.Empty<int>()).Distinct().OrderBy(x => x).ToArray();
        var compositionChanged = !_activeCompetitors.SequenceEqual(active);
        if (compositionChanged)
        {
            _activeCompetitors = active;
            _slots.Clear();

            if (active.Length is > 0 and <= 2)
            {
                using var db = _appContext.GetDbContext();
                foreach (var result in db.Set<Result>().Include(x => x.Competitor)
                             .Where(x => x.CompetitionId == competition.CompetitionId && active.Contains(x.Competitor.CNR)).ToList())
                {
                    switch (result)
                    {
                        case IndividualResult individual:
                            // Integer halving gives both armbands of a pair the same value, e.g. 4
                            // / 2 = 2 and 5 / 2 = 2, so the two skaters of one pair end up with
                            // equal slots.
                            _slots[result.Competitor.CNR] = (result.StartNumber, individual.ArmbandDbValue / 2);
                            break;
                        case TeamResult team:
                            _slots[result.Competitor.CNR] = (result.StartNumber, team.ArmbandDbValue / 2);
                            break;
                    }
                }
            }
        }

        // The live message overrides the stored start number and armband for this skater.
        if (active.Contains(message.Cnr))
        {
            _slots[message.Cnr] = (message.StartNumber, message.Armband / 2);
        }

        // Single Pair mode needs one or two skaters who share the same start number and armband pair.
        var singlePair = active.Length is > 0 and <= 2
                         && _slots.Count == active.Length
                         && _slots.Values.Distinct().Count() == 1;
        var modeChanged = _singlePair != singlePair;
        SetSinglePair(singlePair);
        // A refresh runs at once only when the composition or the mode has just changed. Otherwise
        // the timer drives refreshes.
        if (singlePair && (compositionChanged || modeChanged))
        {
            // Leaving the Single Pair mode invalidated the timer's generation and cleared the rows.
            // Once it is active again, fetch at once rather than leave the Top 5 empty until the next
            // timer interval; a refresh already in flight for this state makes this a no-op.
            _ = RefreshAsync();
        }
    }

    private void SetSinglePair(bool value)
    {
        if (_singlePair == value)
        {
            return;
        }

        _singlePair = value;
        if (value)
        {
            _timer.Start();
        }
        else
        {
            Invalidate();
        }

        RaisePropertyChanged(nameof(ShowTopFive));
    }

    public void Reset()
    {
        if (_disposed)
        {
            return;
        }

        _competitionId = null;
        _activeCompetitors = Array.Empty<int>();
        _slots.Clear();
        // This sets the field directly instead of calling SetSinglePair, so Invalidate still runs
        // when the mode was already off.
        _singlePair = false;
        Invalidate();
        RaisePropertyChanged(nameof(ShowTopFive));
    }

    /// <summary>
    /// Stops the timer, cancels the work in flight and empties the list. The generation invalidates a
    /// result which is still on its way back to the dispatcher.
    /// </summary>
    private void Invalidate()
    {
        // Bumping the generation first makes any refresh still awaiting the database drop its
        // result, even one that ignores cancellation.
        _generation++;
        _timer.Stop();
        _cancellation.Cancel();
        _cancellation.Dispose();
        _cancellation = new CancellationTokenSource();
        _results.Clear();
    }

    /// <summary>
    /// async void is safe to use here only because RefreshAsync catches its own exceptions.
    /// </summary>
    private async void OnTimer(object sender, EventArgs e)
    {
        await RefreshAsync();
    }

    internal async Task RefreshAsync()
    {
        if (_disposed || !_singlePair || !_competitionId.HasValue)
        {
            return;
        }

        // Timing with extra information derives the Pace and Delta of every other athlete from the
        // leader after each recorded average. Only that leader's displayed result is refreshed by the
        // finished-times messages, so the other two Top 5 rows must be recalculated between recordings.
        if (_refreshingGeneration == _generation
            || _appContext.TimingDisplaySettings.ExtraInformation == TimingExtraInformation.None)
        {
            return;
        }

        var generation = _generation;
        var competitionId = _competitionId.Value;
        var cancellation = _cancellation.Token;
        // This marks a refresh in flight for this generation, so timer ticks during a slow query
        // do not stack up. After a generation change, a new refresh may start.
        _refreshingGeneration = generation;

        try
        {
            using var db = _appContext.GetDbContext();
            // Six rows are read although five are shown. This lets a fifth place that ties with
            // the sixth still be flagged.
            var rows = await db.Set<Result>().Include(x => x.Competitor)
                .Where(x => x.CompetitionId == competitionId && x.Status == ResultStatus.Finished && x.Rank > 0 && x.Time.HasValue)
                .OrderBy(x => x.Rank)
                .ThenBy(x => x.Time)
                .ThenBy(x => x.ResultId)
                .Take(6)
                .ToListAsync(cancellation);

            // Loading the skaters into the same context lets the change tracker attach them to the
            // competitors already loaded, so ResultListItem can reach them.
            var competitorIds = rows.Select(x => x.CompetitorId).ToArray();
            await db.Set<IndividualCompetitor>().Include(x => x.Skater)
                .Where(x => competitorIds.Contains(x.CompetitorId))
                .LoadAsync(cancellation);

            var items = rows.Select(x => new ResultListItem(x, _isNational)).ToList();
            foreach (var row in items)
            {
                // A tie means equal times after display formatting, not equal raw times. Two
                // results that differ only below the displayed precision are marked as tied.
                row.HasTiebreak = items.Any(x => x.ResultId != row.ResultId
                                                 && x.Time?.ToDisplayTime() == row.Time?.ToDisplayTime());
            }

            // Discard a refresh whose competition, composition or single-pair mode changed while the
            // database query was in flight, rather than overwrite the more recent state with it.
            if (_disposed || generation != _generation || cancellation.IsCancellationRequested)
            {
                return;
            }

            // Rows are replaced only after the staleness check, so the list is never left
            // half-filled by an outdated refresh.
            _results.Clear();
            foreach (var row in items.Take(5))
            {
                _results.Add(row);
            }

            RaisePropertyChanged(nameof(ShowTopFive));
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            FenraTor.Infrastructure.FenraTorEventSource.Log.Error($"Scoreboard Top 5 refresh failed: {exception}");
        }
        finally
        {
            // Only the matching generation clears the marker, so a late finish cannot release the
            // marker of a newer refresh.
            if (_refreshingGeneration == generation)
            {
                _refreshingGeneration = null;
            }
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Reset runs before the flag is set, because Reset returns early once disposed.
        Reset();
        _disposed = true;
        _timer.Tick -= OnTimer;
        _cancellation.Dispose();
    }
}
