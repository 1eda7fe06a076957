/*
 * Keeps the information snapshot for the app's currently selected event and competition. It
 * reloads the snapshot through the loader when the selection changes or a matching invalidation
 * arrives. Each refresh takes a new generation number under _gate. Publish stores its result and
 * raises Changed only if no later refresh or Dispose has moved the generation on, so a slow older
 * load never overwrites a newer one. Publishing runs through the synchronize callback. The
 * constructor subscribes to selection changes and starts a first load, and Dispose unsubscribes
 * and drops listeners.
 */
namespace FenraTor.Infrastructure.CompetitionInformation;

using System.ComponentModel;
using FenraTor.Infrastructure.Interfaces;

public sealed class CompetitionInformationProvider : ICompetitionInformationProvider
{
    private readonly object _gate = new();
    private readonly IAppContext _app;
    private readonly ICompetitionInformationLoader _loader;
    private readonly Action<Action> _synchronize;
    private readonly Action<Exception> _reportError;
    private CompetitionInformationSnapshot? _current;
    private long _generation;
    private bool _disposed;

    public CompetitionInformationProvider(
        IAppContext app,
        ICompetitionInformationLoader loader,
        Action<Action>? synchronize = null,
        Action<Exception>? reportError = null)
    {
        _app = app ?? throw new ArgumentNullException(nameof(app));
        _loader = loader ?? throw new ArgumentNullException(nameof(loader));
        // Without a callback, Publish runs on whatever thread finished the load.
        _synchronize = synchronize ?? (action => action());
        _reportError = reportError ?? (error => System.Diagnostics.Trace.TraceError(error.ToString()));
        _app.PropertyChanged += SelectionChanged;
        RefreshSelection();
    }

    public CompetitionInformationSnapshot? Current
    {
        get { lock (_gate) { return _current; } }
    }

    public event EventHandler? Changed;

    public Task InvalidateAsync(int eventId, int? competitionId = null)
    {
        // E.g. with event 5 and competition 8 selected, InvalidateAsync(5) refreshes, but
        // InvalidateAsync(5, 7) and InvalidateAsync(4) do nothing.
        if (_app.SelectedEvent?.EventId != eventId
            || (competitionId is not null && _app.SelectedCompetition?.CompetitionId != competitionId))
        {
            return Task.CompletedTask;
        }
        return RefreshAsync();
    }

    public async Task RefreshAsync()
    {
        long generation; int? eventId; int? competitionId; bool clear;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }
            generation = ++_generation;
            eventId = _app.SelectedEvent?.EventId;
            var competition = _app.SelectedCompetition;
            // A selected competition that belongs to another event counts as no competition.
            competitionId = competition is not null && competition.EventId == eventId ? competition.CompetitionId : null;
            // Clear only when the held snapshot is for a different pair; reloading the same pair
            // keeps it visible until the new one arrives.
            clear = _current is not null && (_current.EventId != eventId || _current.CompetitionId != competitionId);
            if (clear)
            {
                _current = null;
            }
        }
        if (eventId is null || competitionId is null)
        {
            Publish(generation, null);
            return;
        }
        if (clear)
        {
            // Listeners learn that the old snapshot is gone before the load completes.
            Publish(generation, null);
        }
        try
        {
            var snapshot = await _loader.LoadAsync(eventId.Value, competitionId.Value)
                .ConfigureAwait(false);
            Publish(generation, snapshot);
        }
        catch
        {
            // A failed load leaves no snapshot if this refresh is still the latest, then the error
            // reaches the caller.
            Publish(generation, null);
            throw;
        }
    }

    private void Publish(long generation, CompetitionInformationSnapshot? snapshot)
        => _synchronize(() =>
        {
            lock (_gate)
            {
                if (_disposed || generation != _generation)
                {
                    return;
                }
                _current = snapshot;
                // Handlers run while _gate is held.
                Changed?.Invoke(this, EventArgs.Empty);
            }
        });

    private void SelectionChanged(object? sender, PropertyChangedEventArgs args)
    {
        // A null or empty property name means all properties changed.
        if (string.IsNullOrEmpty(args.PropertyName)
            || args.PropertyName == nameof(IAppContext.SelectedEvent)
            || args.PropertyName == nameof(IAppContext.SelectedCompetition))
        {
            RefreshSelection();
        }
    }

    private async void RefreshSelection()
    {
        try
        {
            await RefreshAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _reportError(ex);
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            // Moving the generation on makes Publish ignore every load still in flight.
            _generation++;
            _current = null;
            _app.PropertyChanged -= SelectionChanged;
            Changed = null;
        }
    }
}
