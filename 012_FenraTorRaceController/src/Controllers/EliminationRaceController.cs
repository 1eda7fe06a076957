/*
 * Runs elimination mass-start timing for one timing clock and adds a stop, prepare and restart
 * cycle on top of the base mass-start controller. A restart session holds the clock status and
 * hands out generation numbers, so pulses and measurement edits captured before a stop or restart
 * can be rejected later. A restart store persists that status and the current segment, which holds
 * the restart lap, a time offset and the start pulse. Preparing a restart recalculates the clock
 * results, stores a new segment and rebuilds every race from the results; a start pulse then sets
 * the clock running. Passage times are shifted by the segment offset, and participants whose
 * projected elimination status has a value are paused.
 */
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.RaceController.Controllers.Models;
using FenraTor.RaceController.Interfaces;
using FenraTor.RaceController.Models;
using FenraTor.RaceController.PulseRouters;
using FenraTor.RaceController.Services;
using FenraTor.RaceController.Support;

namespace FenraTor.RaceController.Controllers;

public sealed class EliminationRaceController : MassStartRaceController, IEliminationRaceController,
    IClockRaceRestartController, IClockRacePulseAdmission, IClockRaceMeasurementEditor
{
    private readonly ClockRaceRestartStore _restartStore;
    private readonly ClockRaceRestartSession _restart;
    private readonly EliminationRaceSession _session;
    private readonly int _clockId;
    private ClockRaceSegment? _segment;
    private ClockResultsController? _clockResults;

    public EliminationRaceController(
        IFenraTorContext appContext,
        ClockLapStore store,
        ISoundEffectService soundEffects,
        EliminationMassStartFormatPolicy formatPolicy,
        RaceSessionOperationBoundary operationBoundary,
        EliminationRaceSession session
    ) : base(appContext, store, soundEffects, formatPolicy, operationBoundary)
    {
        _session = session;
        // The clock id is required up front because every pulse is later filtered against it.
        _clockId = appContext.TimingDevice?.ClockId ?? throw new InvalidOperationException("Configure a timing clock before opening elimination timing.");
        _restartStore = new ClockRaceRestartStore(appContext, session.CompetitionId, _clockId, session);
        // The restart session starts from the persisted status, so a reopened controller resumes
        // in the same stopped, awaiting-start or running state.
        _restart = new ClockRaceRestartSession(_restartStore.LoadStatus());
        _segment = _restartStore.LoadSegment();
    }

    public bool IsPreparing { get; private set; }

    public ClockRaceStatus RestartStatus =>
        _restart?.Status ?? ClockRaceStatus.Stopped;

    public int SuggestedRestartLap =>
        ClockRaceRestartRules.SuggestRestartLap(LocalProjection(), LapCount);

    /// <summary>
    /// Until this is called, RestoreClockRaces does nothing, LocalProjection returns null and
    /// PrepareRestartAsync throws.
    /// </summary>
    internal void AttachClockResults(ClockResultsController results) => _clockResults = results;

    /// <summary>
    /// The generation is taken when the pulse arrives; CanProcessPulse checks it again later, so a
    /// stop or restart in between discards the pulse.
    /// </summary>
    public long CapturePulse(PulseTypes type) => _restart?.Capture(type) ?? -1;

    protected override long CapturePulseGeneration(RawPulse pulse) =>
        CapturePulse(pulse.Type);

    /// <summary>
    /// Pulses from another clock or competition are dropped even when the base controller would
    /// accept them.
    /// </summary>
    protected override bool CanProcessPulse(RawPulse pulse, long generation) =>
        base.CanProcessPulse(pulse, generation) &&
        _restart.Accepts(generation) &&
        pulse.ClockId == _clockId && pulse.CompetitionId == _session.CompetitionId;

    /// <summary>
    /// The in-memory stop comes first so pulses captured from then on are rejected, and the races
    /// are paused before the stop is persisted.
    /// </summary>
    public async Task StopAsync()
    {
        _restart.Stop();
        RaisePropertyChanged(nameof(RestartStatus));
        RestoreControllerState(
            StartTime,
            RaceStates.Pause,
            Lap,
            RaceTime
        );
        foreach (var race in Races)
            race.Pause(true);
        await OperationBoundary.RunAsync(() => _restartStore.StopAsync());
    }

    public async Task PrepareRestartAsync(int restartLap)
    {
        // A restart can only be prepared from the stopped state, and only one preparation may run
        // at a time.
        if (RestartStatus != ClockRaceStatus.Stopped)
            throw new InvalidOperationException("Stop this clock before preparing a restart.");
        if (IsPreparing) throw new InvalidOperationException("A restart is already being prepared.");
        IsPreparing = true;
        RaisePropertyChanged(nameof(IsPreparing));
        try
        {
            await OperationBoundary.RunAsync(async () =>
            {
                if (_clockResults is null) throw new InvalidOperationException("Clock results are not loaded.");
                // Results are recalculated first; storing the segment, reloading, changing the
                // status and rebuilding the races then run together inside the results' exclusive
                // section.
                await _clockResults.CalculateResultsAsync();
                await _clockResults.RunExclusiveAsync(async () =>
                {
                    _segment = await _restartStore.PrepareAsync(restartLap);
                    _clockResults.ReloadResults();
                    _restart.Prepare();
                    RestoreClockRaces();
                });
            });
            RaisePropertyChanged(nameof(RestartStatus));
        }
        catch
        {
            // On any failure the clock falls back to stopped before the exception is rethrown, and
            // the finally block still clears IsPreparing.
            _restart.Stop();
            RaisePropertyChanged(nameof(RestartStatus));
            throw;
        }
        finally
        {
            IsPreparing = false;
            RaisePropertyChanged(nameof(IsPreparing));
        }
    }

    public Task EditMeasurementAsync(Func<Task> operation)
    {
        if (operation is null) throw new ArgumentNullException(nameof(operation));
        // The generation is captured before the operation is queued, so an edit that runs after a
        // stop, restart or disposal is skipped silently.
        var generation = _restart.CaptureEdit();
        return OperationBoundary.RunAsync(async () =>
        {
            if (IsDisposed || IsPreparing || !_restart.IsCurrent(generation)) return;
            await operation();
            if (_clockResults is not null)
                await _clockResults.RunExclusiveAsync(() =>
                {
                    _clockResults.ReloadResults();
                    RestoreClockRaces();
                    return Task.CompletedTask;
                });
        });
    }

    /// <summary>
    /// Start pulses are never assigned individually here; a start only comes through
    /// ProcessStartPulse while the clock is awaiting its start.
    /// </summary>
    public override bool AssignStartPulse(RawPulse pulse, bool safeMode = false) => false;

    public override void ResetRaces()
    {
        // The clock is stopped before the segment and races are reset, then it moves straight to
        // awaiting its next start.
        _restart.Stop();
        _segment = _restartStore.Reset();
        base.ResetRaces();
        _restart.Prepare();
        RaisePropertyChanged(nameof(RestartStatus));
    }

    internal void RestoreClockRaces()
    {
        if (_clockResults is null || _segment is null) return;
        // Races count as started only while running with a stored start pulse; otherwise they are
        // restored in a waiting state.
        var started = RestartStatus == ClockRaceStatus.Running && _segment.StartPulse is not null;
        foreach (var race in Races.OfType<MassStartRace>())
        {
            // Single throws if a race has no matching clock result or has more than one.
            var result = _clockResults.Results.Single(x => x.ClockResultId == race.ClockResultId);
            race.RestoreRestart(result.ClockLaps.ToArray(), _segment.RestartLap,
                _segment.Offset, started, result.OperatorStatus);
        }

        ApplyLocalEliminations();
        // Active races at laps 5 and 7 plus a paused race at lap 9 give lap 7; with no active
        // races the restart lap is used.
        var lap = Races.Where(x => x.State != RaceStates.Pause && x.State != RaceStates.Finished)
            .Select(x => (int)x.Lap).DefaultIfEmpty(_segment.RestartLap).Max();
        // The controller time is the latest passage recorded from the restart lap on, or the
        // segment offset if there is none.
        var time = Races.OfType<MassStartRace>().SelectMany(x => x.RaceLaps)
            .Where(x => x.Number >= _segment.RestartLap).Select(x => x.PassageTime).DefaultIfEmpty(_segment.Offset).Max();
        RestoreControllerState(_segment.StartPulse?.RawTime, RestartStatus == ClockRaceStatus.Stopped ? RaceStates.Pause : started ? RaceStates.Racing : RaceStates.Starting, lap, time);
    }

    protected override async Task ProcessStartPulse(RawPulse pulse)
    {
        // The status is checked again after the start is stored, because a stop during that await
        // leaves the clock not awaiting its start and the start must then not be applied.
        if (RestartStatus != ClockRaceStatus.AwaitingStart) return;
        _segment = await _restartStore.StartAsync(pulse);
        if (RestartStatus != ClockRaceStatus.AwaitingStart) return;
        _restart.Start();
        await base.ProcessStartPulse(pulse);
        RestoreClockRaces();
        RaisePropertyChanged(nameof(RestartStatus));
    }

    /// <summary>
    /// Example: offset 120.5, start raw time 1000 and raw time 1030.2 give a passage time of 150.7.
    /// </summary>
    protected override decimal GetPassageTime(decimal rawTime) =>
        (_segment?.Offset ?? 0m) + rawTime - (StartTime ?? 0m);
    protected override decimal GetRunningTime(decimal rawTime) => GetPassageTime(rawTime);

    protected override async Task PersistPulseAsync(RawPulse pulse, RaceLap? lap)
    {
        // Unknown pulses are never persisted, and stored laps are tagged with the current segment.
        if (pulse.Type == PulseTypes.Unknown) return;
        if (lap is not null) lap.ClockRaceSegmentId = _segment?.ClockRaceSegmentId;
        await base.PersistPulseAsync(pulse, lap);
        // Eliminations are recomputed after each stored lap, but only while the clock is running.
        if (lap is not null && RestartStatus == ClockRaceStatus.Running)
            ApplyLocalEliminations();
    }

    private EliminationProjection LocalProjection()
    {
        // Callers must handle this null; ApplyLocalEliminations returns early on it.
        if (_clockResults is null) return null!;
        // Only the fields the projection reads are copied into fresh result and lap objects.
        return ClockRaceRestartRules.Project(_clockResults.Results.Select(x => new ClockResult
        {
            ResultId = x.ResultId,
            Status = x.Status,
            OperatorStatus = x.OperatorStatus,
            Time = x.Time,
            ClockLaps = x.ClockLaps.Select(l => new ClockLap
            {
                Number = l.Number,
                IsLap = l.IsLap,
                PassageTime = l.PassageTime
            }).ToList()
        }), _session);
    }

    private void ApplyLocalEliminations()
    {
        var projection = LocalProjection();
        if (projection is null) return;
        // Each participant whose status has a value pauses its race, and a participant with no
        // matching race is ignored.
        foreach (var participant in projection.Participants.Where(x => x.Status.HasValue))
            Races.FirstOrDefault(x => x.ResultId == participant.ResultId)?.Pause(true);
    }
}
