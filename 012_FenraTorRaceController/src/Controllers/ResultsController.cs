/*
 * Keeps an observable list of result view models for the selected competition in step with the
 * result store, and runs official recalculation for elimination races. A one-second timer polls
 * the store for the latest clock result. For ordinary and mass-start distances it recomputes lap
 * times and rankings, then patches or rebuilds the list; for the elimination distance it
 * recomputes the projection only when the evidence fingerprint changes. A one-permit semaphore
 * serializes elimination work, mass-start resets and canonical refreshes, and a pair of
 * request/completed counters lets callers force a full pass on the next tick. Passes that change
 * results publish a snapshot and recalculate the championships linked to the competition.
 */
using AutoMapper;
using Prism.Mvvm;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.Infrastructure.ResultEditing;
using FenraTor.Infrastructure.Annotations;
using FenraTor.RaceController.Controllers.Models;
using FenraTor.RaceController.DTOs;
using FenraTor.RaceController.Interfaces;
using FenraTor.RaceController.Models;
using FenraTor.RaceController.Services.Results;
using FenraTor.RaceController.Support;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;

namespace FenraTor.RaceController.Controllers;

/// <summary>
/// Results and EliminationProjection are bound by the UI; BindableBase raises change notifications
/// for Competition and EliminationProjection.
/// </summary>
public class ResultsController : BindableBase, IResultsController, IDisposable
{
    private readonly IFenraTorContext _appContext;
    private readonly ResultStore _resultStore;
    private readonly IMapper _mapper;
    private readonly RaceSessionAuthority _authority;
    private readonly EliminationRaceSession _eliminationSession;
    private readonly IEliminationProjectionService _eliminationProjectionService;
    private readonly RaceSessionLifetime _sessionLifetime;
    private readonly IRaceSnapshotPublisher? _snapshotPublisher;
    /// <summary>
    /// Set once a timer pass has applied results. Until then a tick never skips, and calculated
    /// results of every competition are mapped onto the rows.
    /// </summary>
    private bool _snapshotInitialized;
    private readonly AutoResetEvent _autoEvent = new(false);
    private readonly Timer _clockResultTimer;
    private Competition _competition;
    /// <summary>
    /// Single permit shared by elimination recalculation and resets, mass-start resets and
    /// canonical refreshes. Elimination entry points try it without waiting and throw when it is
    /// taken; the others wait for it.
    /// </summary>
    private readonly SemaphoreSlim _calculationGate =
        new(1, 1);
    /// <summary>
    /// Newest Modified time of a clock lap seen by the timer; MinValue makes the next pass compute
    /// lap times for all laps.
    /// </summary>
    private DateTime _lastClockLap;
    private DateTime _lastClockResult;
    /// <summary>
    /// Starts at 1 while _recalculationCompleted starts at 0, so the first timer pass always sees a
    /// pending request and never skips.
    /// </summary>
    private long _recalculationRequested = 1;
    private long _recalculationCompleted;
    /// <summary>
    /// Together with _eliminationInitialized, lets a tick skip the projection when the evidence has
    /// not changed since the last applied one.
    /// </summary>
    private EliminationEvidenceFingerprint? _lastEliminationEvidence;
    private bool _eliminationInitialized;
    private EliminationProjection _eliminationProjection;
    /// <summary>
    /// Registered with WPF collection synchronization, so bindings and the mass-start rebuild in
    /// the timer callback coordinate on the same lock.
    /// </summary>
    private object _resultLock = new();

    /// <summary>
    /// Rejects null for each required dependency, then selects the app's competition (which fills
    /// Results through the setter). It then recalculates and saves every championship with a stage
    /// in that competition, and finally starts the poll timer.
    /// </summary>
    public ResultsController(
        [NotNull] IFenraTorContext appContext,
        [NotNull] ResultStore resultStore,
        [NotNull] IMapper mapper,
        [NotNull] RaceSessionAuthority authority,
        [NotNull] EliminationRaceSession eliminationSession,
        [NotNull] IEliminationProjectionService
            eliminationProjectionService,
        [NotNull] RaceSessionLifetime sessionLifetime,
        IRaceSnapshotPublisher? snapshotPublisher = null)
    {
        _appContext = appContext
            ?? throw new ArgumentNullException(nameof(appContext));
        _resultStore = resultStore
            ?? throw new ArgumentNullException(nameof(resultStore));
        _mapper = mapper
            ?? throw new ArgumentNullException(nameof(mapper));
        _authority = authority
            ?? throw new ArgumentNullException(nameof(authority));
        _eliminationSession = eliminationSession
            ?? throw new ArgumentNullException(nameof(eliminationSession));
        _eliminationProjectionService = eliminationProjectionService
            ?? throw new ArgumentNullException(
                nameof(eliminationProjectionService));
        _sessionLifetime = sessionLifetime
            ?? throw new ArgumentNullException(nameof(sessionLifetime));
        _snapshotPublisher = snapshotPublisher;
        _lastClockResult = DateTime.MinValue;
        _lastClockLap = DateTime.MinValue;

        Results = new ObservableCollection<ResultViewModel>();
        // Registered before Competition is assigned, so the first fill in ReloadResults already
        // happens with synchronization in place.
        BindingOperations.EnableCollectionSynchronization(Results,
            _resultLock);
        // Assigning through the property makes SetProperty call ReloadResults when the value
        // changes; a null selection leaves the list empty.
        Competition = _appContext.SelectedCompetition;

        if (Competition != null)
        {
            using (IDbContext db = appContext.GetDbContext())
            {
                // Championships with at least one stage in this competition; Stages is included
                // because Calculate works on them.
                List<Championship?> championships = db.Set<Championship>()
                    .Include(x => x.Stages)
                    .Where(x => x.Stages.Any(y =>
                        y.CompetitionId == Competition.CompetitionId))
                    .ToList();

                foreach (Championship? championship in championships)
                {
                    championship?.Calculate(db);
                }

                db.SaveChanges();
            }
        }

        // A master clock on a mass start polls at once; otherwise the first tick waits 5000 ms. In
        // both cases the timer then fires every 1000 ms.
        int dueTimeMs = Competition?.Distance?.DistanceType
                == DistanceType.MassStart
                && _authority.IsMasterClock
            ? 0
            : 5000;
        _clockResultTimer = new Timer(CheckClockResultCallBack, _autoEvent,
            dueTimeMs, 1000);
    }

    /// <summary>
    /// Selecting a different competition reloads the list, and through ReloadResults also raises a
    /// recalculation request.
    /// </summary>
    public Competition Competition
    {
        get => _competition;
        set => SetProperty(ref _competition, value, ReloadResults);
    }

    /// <summary>
    /// Ends the session lifetime and stops the timer. A second call returns early because the
    /// lifetime already reports ended, and running callbacks stop on their own IsEnded checks.
    /// </summary>
    public void Dispose()
    {
        if (_sessionLifetime.IsEnded)
        {
            return;
        }

        _sessionLifetime.End();
        _clockResultTimer.Dispose();
    }

    public ObservableCollection<ResultViewModel> Results { get; }

    public EliminationProjection EliminationProjection
    {
        get => _eliminationProjection;
        private set => SetProperty(ref _eliminationProjection, value);
    }

    public event EventHandler? EliminationProjectionChanged;

    /// <summary>
    /// For elimination, a single result is not reset by itself. Instead the master clock
    /// recalculates the whole projection under the gate. Other distances reset the result in the
    /// store, reset its row and publish a snapshot.
    /// </summary>
    public async Task ResetResultAsync(int resultId)
    {
        if (IsElimination)
        {
            if (!_authority.IsMasterClock)
            {
                throw new InvalidOperationException(
                    "Only the loaded Master Clock may reset official elimination results.");
            }

            // Taken before the try so the finally only releases a permit this call actually holds;
            // a busy gate throws instead of queuing.
            BeginEliminationCalculation();
            try
            {
                await RecalculateEliminationCoreAsync(CancellationToken.None);
            }
            finally
            {
                _calculationGate.Release();
            }

            return;
        }

        // Only mass starts wait for the gate here, so their reset cannot interleave with a
        // canonical refresh or another gated operation.
        bool serializeCalculation = IsMassStart;
        if (serializeCalculation)
        {
            await _calculationGate.WaitAsync(_sessionLifetime.Token);
        }

        try
        {
            await _resultStore.ResetResultAsync(resultId);

            // A result with no row in the list is reset only in the store.
            Results.FirstOrDefault(x => x.ResultId == resultId)?.Reset();
            await PublishSnapshotAsync();
        }
        finally
        {
            if (serializeCalculation)
            {
                _calculationGate.Release();
            }
        }
    }

    /// <summary>
    /// Master clock and elimination only. It reads the evidence fingerprint, clears the
    /// competition's stored results, then shows an empty projection in place of the previous one.
    /// </summary>
    public async Task ResetEliminationResultsAsync(
        CancellationToken cancellationToken = default)
    {
        if (!IsElimination || !_authority.IsMasterClock)
        {
            throw new InvalidOperationException(
                "Only the loaded Master Clock may reset official elimination results.");
        }

        BeginEliminationCalculation();
        try
        {
            using var linkedCancellation = CancellationTokenSource
                .CreateLinkedTokenSource(cancellationToken,
                    _sessionLifetime.Token);
            CancellationToken token = linkedCancellation.Token;
            // Read before the store reset and stored as the last evidence, so the next timer tick
            // compares against this value.
            EliminationEvidenceFingerprint fingerprint = await _resultStore
                .GetEliminationEvidenceFingerprintAsync(_eliminationSession,
                    token);
            await _resultStore.ResetResultsAsync(_authority.CompetitionId,
                    token);
            _lastEliminationEvidence = fingerprint;
            _eliminationInitialized = true;
            // Marks every recalculation request raised so far as completed, so the counters show
            // no pending work.
            Interlocked.Exchange(
                ref _recalculationCompleted,
                Interlocked.Read(in _recalculationRequested));
            await CompleteEliminationProjectionAsync(
                    new EliminationProjection(),
                    fingerprint);
        }
        finally
        {
            _calculationGate.Release();
        }
    }

    /// <summary>
    /// Without a competition there is nothing to score and an already completed task is returned.
    /// </summary>
    public Task CalculateSprintPoints() =>
        Competition == null ? Task.CompletedTask : _resultStore.CalculateSprintPoints(Competition.CompetitionId);

    public async Task<bool> SetManualTimingAsync(int resultId) =>
        await _resultStore.ToggleManualTimingAsync(resultId);

    public async Task<bool> SetFallAsync(int resultId) =>
        await _resultStore.ToggleFallAsync(resultId);

    public bool IsMassStart =>
        Competition?.Distance?.DistanceType == DistanceType.MassStart;

    /// <summary>
    /// Checks only the master-clock role, not the distance, and always takes the elimination
    /// recalculation path under the gate.
    /// </summary>
    public async Task RecalculateAsync(
        CancellationToken cancellationToken = default)
    {
        if (!_authority.IsMasterClock)
        {
            throw new InvalidOperationException(
                "Only the loaded Master Clock may recalculate official elimination results.");
        }

        BeginEliminationCalculation();
        try
        {
            await RecalculateEliminationCoreAsync(cancellationToken);
        }
        finally
        {
            _calculationGate.Release();
        }
    }

    /// <summary>
    /// Wait(0) takes the permit only if it is free, so a concurrent second request fails at once.
    /// Every caller must release in a finally.
    /// </summary>
    private void BeginEliminationCalculation()
    {
        if (!_calculationGate.Wait(0))
        {
            throw new InvalidOperationException(
                "Official elimination results are already being calculated.");
        }
    }

    /// <summary>
    /// The fingerprint is read before the projection is recalculated, both with a token linked to
    /// the session, so ending the session cancels either step. The fingerprint is recorded only
    /// when the projection is applied.
    /// </summary>
    private async Task RecalculateEliminationCoreAsync(
        CancellationToken cancellationToken)
    {
        EliminationEvidenceFingerprint fingerprint;
        EliminationProjection projection;
        using (var linked = CancellationTokenSource.CreateLinkedTokenSource(
                   cancellationToken,
                   _sessionLifetime.Token))
        {
            CancellationToken token = linked.Token;
            fingerprint = await _resultStore
                .GetEliminationEvidenceFingerprintAsync(
                    _eliminationSession,
                    token);
            projection = await _eliminationProjectionService
                .RecalculateAsync(token);
        }

        await CompleteEliminationProjectionAsync(projection, fingerprint);
    }

    /// <summary>
    /// Timer callback on a pool thread. Every exception is caught and logged, since one escaping an
    /// async void method would be raised on the thread pool.
    /// </summary>
    private async void CheckClockResultCallBack(object state)
    {
#pragma warning restore VSTHRD100
        try
        {
            if (_sessionLifetime.IsEnded)
            {
                return;
            }

            System.Diagnostics.Debug.WriteLine(
                $"Auto Event sent a signal {DateTime.Now}");
            CancellationToken sessionToken = _sessionLifetime.Token;

            int competitionId = _competition.CompetitionId;
            DateTime? lastClockResult = await _resultStore
                .GetLastClockResultAsync(competitionId, sessionToken);

            // No clock result exists yet for this competition, so there is nothing to compute.
            if (lastClockResult == null)
            {
                return;
            }

            if (IsElimination)
            {
                await CheckEliminationEvidenceAsync(sessionToken);
                return;
            }

            // Skip the tick only when no recalculation is pending, the clock timestamp has not
            // advanced, and a snapshot already exists. The request count is taken once here, so a
            // request raised during the pass stays pending for the next tick.
            long requested = Interlocked.Read(ref _recalculationRequested);
            // Example: requested 3 and completed 3, stored clock time 10:00:05, new 10:00:05,
            // snapshot made, so the tick returns. With a new time of 10:00:06 the pass continues.
            if (_recalculationCompleted == requested)
            {
                if (_lastClockResult != null
                    && lastClockResult <= _lastClockResult
                    && _snapshotInitialized)
                {
                    return;
                }
            }

            // Lap times of clock laps changed since the last pass (all of them while a
            // recalculation is pending); mass starts also get their sprint points here.
            List<Lap> laps =
                await _resultStore.CalculateLapTimes(competitionId,
                    _lastClockLap == DateTime.MinValue || _recalculationCompleted != _recalculationRequested
                        ? null
                        : _lastClockLap);
            // Set to the latest Modified among returned laps that have a clock lap; when none have
            // one, DefaultIfEmpty keeps the previous value.
            _lastClockLap = laps.Where(x => x.ClockLap != null).Select(x => x.ClockLap.Modified)
                .DefaultIfEmpty(_lastClockLap).Max();
            // Selects each result's clock result, ranks the field and returns every result.
            List<CalculatedResult> messages = IsMassStart
                ? await _resultStore.CalculateMassStartStateAsync(competitionId, null, null, false, _sessionLifetime)
                : await _resultStore.CalculateResultsAsync(competitionId, null);

            // Nothing changed, so only the clock time is recorded for the next skip check. When a
            // request is pending and no snapshot exists yet, the pass continues so the first
            // snapshot is still made.
            if (laps.Count == 0 && messages.Count == 0
                && (_recalculationCompleted == _recalculationRequested
                    || _snapshotInitialized))
            {
                _lastClockResult = lastClockResult.Value;
                return;
            }

            _lastClockResult = lastClockResult.Value;

            // Rows are patched in place. After the first snapshot, results of competitions other
            // than the authority's are skipped; results with no row are ignored.
            foreach (CalculatedResult calculatedResult in messages)
            {
                if (_snapshotInitialized
                    && calculatedResult.CompetitionId
                        != _authority.CompetitionId)
                {
                    continue;
                }

                ResultViewModel? result = Results.FirstOrDefault(r =>
                    r.ResultId == calculatedResult.ResultId);
                if (result != null)
                {
                    _mapper.Map(calculatedResult, result);
                }
            }

            // TryExecute wraps the rebuild and the completion marking; when it returns false the
            // pass stops before publishing and championship work.
            if (_sessionLifetime.TryExecute(() =>
                {
                    if (IsMassStart)
                    {
                        // Mass-start positions change the order of the whole field, so the list is
                        // rebuilt rather than patched, under the lock the bindings read it with; the read
                        // from the database stays outside it.
                        List<Result> results = _resultStore.GetResults(
                            Competition.CompetitionId,
                            Competition.Distance.DistanceType);
                        lock (_resultLock)
                        {
                            Results.Clear();
                            foreach (Result result in results)
                            {
                                Results.Add(_mapper.Map<ResultViewModel>(result));
                            }
                        }
                    }

                    // Marks the request taken at the start of the pass as done, only after the
                    // results were applied.
                    _recalculationCompleted = requested;
                    // From now on the skip check at the top of the pass may apply.
                    _snapshotInitialized = true;
                }) == false)
            {
                return;
            }

            await PublishSnapshotAsync();

            // Championships are recalculated only after results were applied and the snapshot
            // sent.
            await CalculateChampionshipAsync(sessionToken);
        }
        catch (OperationCanceledException)
            when (_sessionLifetime.IsEnded)
        {
            // Reached only for cancellation after the session ended; any other exception,
            // including other cancellations, is logged by message only.
            return;
        }
        catch (Exception ex)
        {
            FenraTorEventSource.Log.Error(ex.Message);
        }
#pragma warning disable VSTHRD100
    }

    /// <summary>
    /// Recomputes only when nothing was applied yet or the fingerprint differs from the last
    /// applied one. Example: two ticks with equal fingerprints after initialization, so the second
    /// returns without calling the projection service.
    /// </summary>
    private async Task CheckEliminationEvidenceAsync(
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        EliminationEvidenceFingerprint fingerprint = await _resultStore
            .GetEliminationEvidenceFingerprintAsync(_eliminationSession,
                cancellationToken);
        if (_eliminationInitialized
            && _lastEliminationEvidence == fingerprint)
        {
            return;
        }

        EliminationProjection projection = await _eliminationProjectionService
            .CalculateAsync(cancellationToken);
        await CompleteEliminationProjectionAsync(projection, fingerprint);
    }

    /// <summary>
    /// The fingerprint is recorded only after the UI update was accepted. If it was refused, the
    /// old fingerprint stays and the next tick still treats the evidence as new. Cancellation is
    /// swallowed once the session token is cancelled.
    /// </summary>
    private async Task CompleteEliminationProjectionAsync(
        EliminationProjection projection,
        EliminationEvidenceFingerprint fingerprint)
    {
        CancellationToken sessionToken = _sessionLifetime.Token;
        try
        {
            if (!await PublishEliminationProjectionAsync(projection, sessionToken))
            {
                return;
            }

            await PublishSnapshotAsync();
            _lastEliminationEvidence = fingerprint;
            _eliminationInitialized = true;
            await CalculateChampionshipAsync(sessionToken);
        }
        catch (OperationCanceledException)
            when (sessionToken.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Reads and maps rows before touching the UI, then replaces Results and the projection in one
    /// TryExecute. Returns whether that update ran.
    /// </summary>
    private async Task<bool> PublishEliminationProjectionAsync(
        EliminationProjection projection,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        List<ResultViewModel> mappedResults = _resultStore
            .GetResults(_authority.CompetitionId, DistanceType.MassStart)
            .Select(result => _mapper.Map<ResultViewModel>(result))
            .ToList();
        // Checked again after the database read so an ended session skips the UI update.
        cancellationToken.ThrowIfCancellationRequested();

        bool published = false;
        Dispatcher? dispatcher = Application.Current?.Dispatcher;
        // Without an application dispatcher, or when already on its thread, the update runs
        // inline.
        if (dispatcher == null || dispatcher.CheckAccess())
        {
            published = _sessionLifetime.TryExecute(() =>
            {
                Results.Clear();
                foreach (ResultViewModel result in mappedResults)
                {
                    Results.Add(result);
                }

                EliminationProjection = projection;
                EliminationProjectionChanged?.Invoke(this, EventArgs.Empty);
            });
        }
        else
        {
            // published is assigned inside the dispatched delegate; awaiting InvokeAsync makes
            // sure it is set before it is returned.
            await dispatcher.InvokeAsync(() => published =
                _sessionLifetime.TryExecute(() =>
                {
                    Results.Clear();
                    foreach (ResultViewModel result in mappedResults)
                    {
                        Results.Add(result);
                    }

                    EliminationProjection = projection;
                    EliminationProjectionChanged?.Invoke(this, EventArgs.Empty);
                }));
        }

        return published;
    }

    /// <summary>
    /// Publishes only for a mass-start distance on the master clock, while the session runs and a
    /// publisher was supplied; otherwise it completes at once.
    /// </summary>
    private Task PublishSnapshotAsync()
    {
        if (Competition?.Distance?.DistanceType != DistanceType.MassStart
            || !_authority.IsMasterClock || _sessionLifetime.IsEnded
            || _snapshotPublisher == null)
        {
            return Task.CompletedTask;
        }

        return _snapshotPublisher.PublishAsync(_sessionLifetime.Token);
    }

    /// <summary>
    /// Uses a fresh context for each call. Concurrency and update failures are logged and
    /// swallowed, so a failed save does not fail the caller's pass; cancellation is checked before
    /// the query and again before saving.
    /// </summary>
    private async Task CalculateChampionshipAsync(
        CancellationToken cancellationToken = default)
    {cancellationToken.ThrowIfCancellationRequested();
        using IDbContext context = _appContext.GetDbContext();

        try
        {
            List<Championship?> championships = await context.Set<Championship>()
                .Include(x => x.Stages)
                .Where(x => x.Stages.Any(y =>
                    y.CompetitionId == Competition.CompetitionId))
                .ToListAsync(cancellationToken);

            foreach (Championship? championship in championships)
            {
                championship?.Calculate(context);
            }

            cancellationToken.ThrowIfCancellationRequested();
            await context.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateConcurrencyException ex)
        {
            FenraTorEventSource.Log.Error(ex.Message);
        }
        catch (DbUpdateException ex)
        {
            FenraTorEventSource.Log.Error(ex.Message);
        }
    }

    /// <summary>
    /// Raises a recalculation request first so the next tick runs a full pass, then clears and
    /// refills the list from the store. Elimination rows are left empty here; they come from a
    /// projection publish or a canonical refresh.
    /// </summary>
    public void ReloadResults()
    {
        Interlocked.Increment(ref _recalculationRequested);
        Results.Clear();

        if (Competition?.CompetitionId == null)
        {
            return;
        }

        if (IsElimination)
        {
            return;
        }

        foreach (Result result in _resultStore.GetResults(
                     Competition.CompetitionId, Competition.Distance.DistanceType))
        {
            ResultViewModel resultViewModel = _mapper.Map<ResultViewModel>(result);
            Results.Add(resultViewModel);
        }
    }

    /// <summary>
    /// Only bumps the counter. Example: requested 4 and completed 4 becomes 5, so the next tick
    /// recomputes all lap times and results instead of skipping. The request is ignored once the
    /// session has ended.
    /// </summary>
    public void RequestFreshCalculation()
    {
        if (_sessionLifetime.IsEnded)
        {
            return;
        }

        Interlocked.Increment(ref _recalculationRequested);
    }

    /// <summary>
    /// Waits for the gate rather than failing fast, rereads the results and, for elimination,
    /// computes the projection straight from loaded evidence without changing the stored
    /// fingerprint. It then replaces the UI state and publishes a snapshot.
    /// </summary>
    public async Task RefreshCanonicalAsync(
        CancellationToken cancellationToken)
    {
        if (_sessionLifetime.IsEnded)
        {
            return;
        }

        using var linked = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            _sessionLifetime.Token);
        // Taken outside the try, so a cancelled wait releases nothing.
        await _calculationGate.WaitAsync(linked.Token);
        try
        {
            // Checked again because the session may have ended while waiting for the gate.
            if (_sessionLifetime.IsEnded)
            {
                return;
            }

            List<ResultViewModel> current = _resultStore.GetResults(_authority.CompetitionId,
                    Competition.Distance.DistanceType)
                .Select(x => _mapper.Map<ResultViewModel>(x))
                .ToList();
            EliminationProjection? elimination = null;
            if (IsElimination)
            {
                using IDbContext db = _appContext.GetDbContext();
                // Builds the calculation input from the elimination session's settings, copying
                // its clocks and rounds into editor types.
                var calculation = new ResultCalculationContext
                {
                    CompetitionId = _authority.CompetitionId,
                    DistanceId = "MS_ELIM",
                    TotalLaps = _eliminationSession.TotalLaps,
                    StartingSkaterCount = _eliminationSession.StartingSkaterCount,
                    FinalistCount = _eliminationSession.FinalistCount,
                    ResultIds = _eliminationSession.ResultIds,
                    Clocks = _eliminationSession.Clocks.Select(x =>
                            new EditorClock
                            {
                                ClockId = x.ClockId,
                                Priority = x.Priority,
                            })
                        .ToArray(),
                    Rounds = _eliminationSession.Rounds.Select(x =>
                            new EditorEliminationRound
                            {
                                Sequence = x.Sequence,
                                EliminationLap = x.EliminationLap,
                                PlannedEliminationCount =
                                    x.PlannedEliminationCount,
                            })
                        .ToArray(),
                };
                // The linked token lets caller cancellation or session end stop the evidence load.
                LoadedResultEvidence loaded = await new ResultEvidenceLoader()
                    .LoadAsync(db, _authority.CompetitionId, calculation,
                        linked.Token);
                elimination = new ResultProjectionCalculator()
                    .Calculate(loaded.Input).Elimination;
            }

            Dispatcher? dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                _sessionLifetime.TryExecute(() => ApplyCanonical());
            }
            else
            {
                await dispatcher.InvokeAsync(() =>
                    _sessionLifetime.TryExecute(() => ApplyCanonical()));
            }

            await PublishSnapshotAsync();

            // Runs only through TryExecute. The projection is replaced and announced only for
            // elimination and left as is otherwise.
            void ApplyCanonical()
            {
                Results.Clear();
                foreach (ResultViewModel result in current)
                {
                    Results.Add(result);
                }
                if (IsElimination)
                {
                    EliminationProjection = elimination;
                    EliminationProjectionChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }
        catch (OperationCanceledException) when (_sessionLifetime.IsEnded)
        {
            // Cancellation after the session ended ends quietly; the finally still releases the
            // gate taken before the try.
            return;
        }
        finally
        {
            _calculationGate.Release();
        }
    }

    /// <summary>
    /// True only when the selected competition is the one the authority loaded and its distance id
    /// is MS_ELIM. Another selected competition counts as non-elimination even if its distance id
    /// matches.
    /// </summary>
    private bool IsElimination =>
        Competition?.CompetitionId == _authority.CompetitionId &&
        Competition.Distance?.DistanceId == "MS_ELIM";
}
