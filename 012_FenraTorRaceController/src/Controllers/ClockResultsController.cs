/*
 * Keeps an observable list of clock result view models for the selected competition, and saves
 * their rank, time behind and status to the clock result store. Results are loaded whenever
 * Competition is assigned. They are updated from the race controller's PulseProcessed event, which
 * replaces the matching lap and recalculates once a race finishes. Status or Time changes on a
 * result also recalculate, and for the MS_ELIM distance a status change pauses or resumes the
 * matching race. Ranking and saving, resets and RunExclusiveAsync share one semaphore, so only one
 * of them runs at a time.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Entity.Infrastructure;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.RaceController.Controllers.Models;
using FenraTor.RaceController.DTOs;
using FenraTor.RaceController.Interfaces;
using FenraTor.RaceController.Support;
using FenraTor.Infrastructure.Annotations;
using Prism.Mvvm;

namespace FenraTor.RaceController.Controllers
{
  /// <summary>
  /// Clock RaceController
  /// </summary>
  public class ClockResultsController : BindableBase, IClockResultsController, IDisposable
  {
    private readonly IFenraTorContext _appContext;
    [NotNull]
    private readonly IRaceController _raceController;
    private readonly ClockResultStore _clockResultStore;
    private readonly IMapper _mapper;
    private Competition _competition;

    // Disposed flag
    private bool _isDisposed;
    /// <summary>
    /// True while SetStatus writes a status, so the property-changed handler skips its race sync;
    /// SetStatus syncs once itself afterward.
    /// </summary>
    private bool _isSettingStatus;
    /// <summary>
    /// True while a view model's Reset runs, so the changes it raises cause no recalculation or
    /// race sync.
    /// </summary>
    private bool _isResettingResult;
    /// <summary>
    /// Count of one: CalculateResultsAsync, ResetResultAsync and RunExclusiveAsync wait here, so
    /// their store writes never overlap.
    /// </summary>
    private readonly SemaphoreSlim _resultPersistenceLock = new SemaphoreSlim(1, 1);

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="appContext"></param>
    /// <param name="raceController"></param>
    /// <param name="clockResultStore"></param>
    /// <param name="mapper"></param>
    public ClockResultsController([NotNull] IFenraTorContext appContext, [NotNull] IRaceController raceController,
                                  [NotNull] ClockResultStore clockResultStore, [NotNull] IMapper mapper)
    {
      _appContext = appContext ?? throw new ArgumentNullException(nameof(appContext));
      _raceController = raceController ?? throw new ArgumentNullException(nameof(raceController));
      _clockResultStore = clockResultStore ?? throw new ArgumentNullException(nameof(clockResultStore));
      _mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
      Results = new ObservableCollection<ClockResultViewModel>();
      // Register the competition from the AppContext
      Competition = _appContext.SelectedCompetition;
      // Subscribing after the Competition assignment means Results is already loaded from the
      // store when the first processed pulse arrives.
      _raceController.PulseProcessed += RaceControllerOnPulseProcessed;
    }

    /// <summary>
    /// Pulses without a race or a lap are ignored, and so are races whose ClockResultId matches no
    /// loaded result.
    /// </summary>
    private async void RaceControllerOnPulseProcessed(object sender, ProcessedPulseEventArgs e)
    {
      if (e.Race == null || e.Lap == null) return;
      ClockResultViewModel current =
        Results.FirstOrDefault(x => x.ClockResultId == e.Race.ClockResultId);
      if (current != null) {
        // A lap with the same number is replaced rather than duplicated; for example, a resent lap
        // 3 removes the old lap 3 and appends the new one at the end.
        var lap = current.ClockLaps.FirstOrDefault(x => x.Number == e.Lap.Number);
        if (lap == null) {
          current.ClockLaps.Add(e.Lap);
        }
        else {
          current.ClockLaps.Remove(lap);
          current.ClockLaps.Add(e.Lap);
        }
        // Only a finished race copies its time and triggers ranking and saving; save failures are
        // logged, not rethrown.
        if (e.Race.State == RaceStates.Finished) {
          current.Time = e.Race.Time;
          try {
            await CalculateResultsAsync();
          }
          catch (Exception ex) {
            Infrastructure.FenraTorEventSource.Log.Warning("Could not save clock results: " + ex.Message);
          }
        }
      }
    }

    /// <summary>
    /// Current competition
    /// </summary>
    public Competition Competition
    {
      get => _competition;
      set {
        // Assigning the same competition again does not reload results.
        if (Equals(value, _competition)) {
          return;
        }
        _competition = value;
        ReloadResults();
        RaisePropertyChanged(nameof(Competition));
      }
    }

    /// <summary>
    /// Results
    /// </summary>
    public ObservableCollection<ClockResultViewModel> Results { get; }

    /// <summary>
    /// Recalculate all results ranking, timebehind
    /// </summary>
    /// <param name="retry"></param>
    public async Task<int> CalculateResultsAsync(int retry = 0)
    {
      await _resultPersistenceLock.WaitAsync();
      try {
        return await CalculateResultsCoreAsync(retry);
      } finally {
        _resultPersistenceLock.Release();
      }
    }

    private async Task<int> CalculateResultsCoreAsync(int retry)
    {
      if (Competition == null || Results == null) {
        return 0;
      }
      // Ranking works on a copied list of the same view model objects, so the Rank and TimeBehind
      // values read below come from those objects.
      BaseResultEntity.RankResults(Results.ToList(), _appContext.LapTimePrecision);
      try {
        return await _clockResultStore.SaveResultsAsync(Results.Select(x => new RankClockResult
        {
          ClockResultId = x.ClockResultId,
          Time = x.Time,
          Rank = x.Rank,
          TimeBehind = x.TimeBehind,
          Status = x.Status,
          OperatorStatus = x.OperatorStatus,
          PersistOperatorStatus = Competition.Distance?.DistanceId == "MS_ELIM"
        }).ToList());
      }
      catch (DbUpdateConcurrencyException ex) {
        Infrastructure.FenraTorEventSource.Log.Warning("Could not save clock results: " + ex.Message);
        // One retry: a conflict with retry 0 ranks and saves again with retry 1, and a second
        // conflict is rethrown to the caller.
        if (retry < 1) {
          // Calls the core method directly because the lock is already held; going through
          // CalculateResultsAsync would wait on itself forever.
          return await CalculateResultsCoreAsync(retry + 1);
        }
        throw;
      }
    }

    /// <summary>
    /// Reload current results from the databbase
    /// </summary>
    public void ReloadResults()
    {
      // Handlers are detached before clearing, so discarded view models no longer trigger
      // recalculation.
      foreach (var result in Results) {
        result.PropertyChanged -= ResultOnPropertyChanged;
      }
      Results.Clear();
      // With no competition, no distance or no timing device Results stays empty.
      if (Competition is not {CompetitionId: var competitionId} || Competition.Distance == null || _appContext.TimingDevice == null) {
        return;
      }
      // Competition.Distance was null-checked above.
      var storeResults = _clockResultStore.GetResults(competitionId, _appContext.TimingDevice.ClockId, Competition.Distance.DistanceType);
      // Leave only laps in results (e.g.: start count pulses not needed)
      foreach (var storeResult in storeResults) {
        storeResult.ClockLaps = storeResult.ClockLaps.Where(x => x.IsLap).ToList();
        var result = _mapper.Map<ClockResultViewModel>(storeResult);
        // The timeout is copied at load time; later changes in the context reach results only on
        // the next reload.
        result.TransponderIndicatorTimeOut = _appContext.TransponderIndicatorTimeOut;
        Results.Add(result);
        // Each loaded result is subscribed, so its Status or Time edits recalculate and save.
        result.PropertyChanged += ResultOnPropertyChanged;
      }
    }

    /// <summary>
    /// Runs a caller's operation under the same lock as saving and resetting; the operation must
    /// not call CalculateResultsAsync or ResetResultAsync, because SemaphoreSlim is not reentrant
    /// and the call would wait forever.
    /// </summary>
    internal async Task RunExclusiveAsync(Func<Task> operation)
    {
      await _resultPersistenceLock.WaitAsync();
      try {
        await operation();
      } finally {
        _resultPersistenceLock.Release();
      }
    }

    /// <summary>
    /// Reset results
    /// </summary>
    /// <param name="resultId"></param>
    /// <returns></returns>
    public async Task ResetResultAsync(int resultId)
    {
      await _resultPersistenceLock.WaitAsync();
      try {
        // The store reset runs even when no loaded view model matches; in that case only the
        // in-memory reset is skipped.
        await _clockResultStore.ResetResultAsync(resultId);
        ClockResultViewModel current = Results.SingleOrDefault(x => x.ClockResultId == resultId);
        if (current == null) {
          return;
        }
        _isResettingResult = true;
        try {
          current.Reset();
        } finally {
          _isResettingResult = false;
        }
      } finally {
        _resultPersistenceLock.Release();
      }
    }

    /// <summary>
    /// Acts as a toggle. Asking for the status already set clears it to Finished when a Time
    /// exists, or to no status otherwise, and returns null; for example, Disqualified on a
    /// disqualified result that has a time gives Finished. Any other status is applied and
    /// returned, and an unknown id returns null and changes nothing.
    /// </summary>
    public ResultStatus? SetStatus(int resultId, ResultStatus status)
    {
      var current = Results.SingleOrDefault(x => x.ClockResultId == resultId);
      if (current == null) {
        return null;
      }
      if (current.Status == status) {
        SetStatus(current, current.Time.HasValue ? ResultStatus.Finished : null);
        return null;
      }
      SetStatus(current, status);
      return status;
    }

    /// <summary>
    /// Dispose
    /// </summary>
    public void Dispose()
    {
      if (_isDisposed) return;
      // After this, later pulses no longer update Results.
      _raceController.PulseProcessed -= RaceControllerOnPulseProcessed;
      _isDisposed = true;
    }

    private async void ResultOnPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      if (_isResettingResult) return;
      if (e.PropertyName == nameof(ClockResultViewModel.Status) ||
          e.PropertyName == nameof(ClockResultViewModel.Time)) {
        // A Status change made outside SetStatus, such as one made directly on the view model,
        // syncs the race here.
        if (e.PropertyName == nameof(ClockResultViewModel.Status) && !_isSettingStatus && sender is ClockResultViewModel result) {
          SynchronizeLocalRaceStatus(result);
        }
        try {
          await CalculateResultsAsync();
        }
        catch (Exception ex) {
          Infrastructure.FenraTorEventSource.Log.Warning("Could not save clock results: " + ex.Message);
        }
      }
    }

    /// <summary>
    /// Acts only for MS_ELIM. A finished or cleared status resumes the race, the elimination-like
    /// statuses pause it, and any other status leaves it as it is.
    /// </summary>
    private void SynchronizeLocalRaceStatus(ClockResultViewModel result)
    {
      if (!string.Equals(Competition?.Distance?.DistanceId, "MS_ELIM", StringComparison.Ordinal)) {
        return;
      }
      var race = _raceController.Races.FirstOrDefault(x => x.ClockResultId == result.ClockResultId);
      if (race == null) {
        return;
      }

      switch (result.Status) {
        case null:
        case ResultStatus.Finished:
          race.Pause(false);
          break;
        case ResultStatus.Eliminated:
        case ResultStatus.DidNotFinish:
        case ResultStatus.Disqualified:
        case ResultStatus.Withdrawn:
        case ResultStatus.DidNotStart:
          race.Pause(true);
          break;
      }
    }

    private void SetStatus(ClockResultViewModel result, ResultStatus? status)
    {
      _isSettingStatus = true;
      try {
        // For MS_ELIM, Finished is written as a null OperatorStatus; any other value, null
        // included, is copied as is.
        if (Competition?.Distance?.DistanceId == "MS_ELIM") {
          result.OperatorStatus = status == ResultStatus.Finished ? null : status;
        }
        // If the view model raises a Status change here, the handler still recalculates and saves,
        // but the flag stops it from syncing the race.
        result.Status = status;
      } finally {
        _isSettingStatus = false;
      }
      // Runs after the flag is cleared, so the race is synced exactly once per SetStatus call.
      SynchronizeLocalRaceStatus(result);
    }
  }
}
