/*
 * Provides the shared plumbing for race controllers. It watches the application context for
 * timing-device and clock changes, and wires the device's running-time updates and a pulse router
 * to this controller. Routed pulses go through ProcessPulseAsync, where CanProcessPulse is checked
 * inside the operation boundary, the pulse is dispatched by type to the abstract Start, Passing or
 * Intermediate handler, and then it is persisted with the lap that handler returns. A one-second
 * repeating timer drives the abstract CheckStatus. Dispose detaches the handlers, stops the timer
 * and then calls the Disposing hook.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Timers;
using Timer = System.Timers.Timer;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure;
using FenraTor.Infrastructure.Annotations;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.RaceController.Interfaces;
using FenraTor.RaceController.Models;
using FenraTor.RaceController.PulseRouters;
using FenraTor.RaceController.Services;
using FenraTor.RaceController.Support;
using FenraTor.Port.Abstract;
using FenraTor.Port.Concrete.Protocols;

namespace FenraTor.RaceController.Controllers
{
  public abstract class BaseRaceController : Prism.Mvvm.BindableBase, IRaceController
  {
    /// <summary>
    /// Backing field for Competition; Distance reads through it, so the two always change together.
    /// </summary>
    private Competition _competition;
    /// <summary>
    /// The pulse check, dispatch and persistence in ProcessPulseAsync all run inside RunAsync of
    /// this boundary.
    /// </summary>
    private readonly RaceSessionOperationBoundary _operationBoundary;
    private readonly Timer _statusTimer;
    /// <summary>
    /// True while a CheckStatus call is in flight, so overlapping timer ticks return at once
    /// instead of starting a second check.
    /// </summary>
    private bool _checkingStatus;

    [NotNull]
    public IFenraTorContext AppContext { get; }

    [NotNull]
    public ClockLapStore Store { get; }

    public ISoundEffectService SoundEffects { get; }

    /// <summary>
    /// Set once by Dispose; CanProcessPulse and the context change handler read it so that late
    /// events do nothing.
    /// </summary>
    protected bool IsDisposed { get; private set; }

    protected BaseRaceController([NotNull] IFenraTorContext appContext, [NotNull] ClockLapStore store,
                                 ISoundEffectService soundEffects, [NotNull] RaceSessionOperationBoundary operationBoundary)
    {
      AppContext = appContext;
      Store = store;
      SoundEffects = soundEffects;
      _operationBoundary = operationBoundary ?? throw new ArgumentNullException(nameof(operationBoundary));
      Races = new ObservableRaceCollection();
      AssignedTransponders = new BindingList<TransponderAssignment>();
      AppInterface = AppContext.ApplicationClock;
      // Only later changes to TimingDevice reach SubscribeClockEvents through this handler; a
      // device already set at construction is not wired by this constructor.
      AppContext.PropertyChanged += AppContextOnPropertyChanged;
      // Enabled is true, so the timer starts at once with a 1000 ms repeating interval; Elapsed is
      // raised on thread-pool threads, so CheckStatus runs off the UI thread.
      _statusTimer = new Timer(1000) {AutoReset = true, Enabled = true};
      _statusTimer.Elapsed += OnCheckStatus;
    }

    private async void OnCheckStatus(object sender, ElapsedEventArgs e)
    {
      if (this._checkingStatus) {
        return;
      }
      this._checkingStatus = true;
      // If CheckStatus throws, the exception is logged and the flag is cleared, so later ticks
      // still run their status checks.
      try {
        await this.CheckStatus();
      } catch (Exception ex) {
        FenraTorEventSource.Log.Error(ex.ToString());
      } finally {
        this._checkingStatus = false;
      }
    }

    protected abstract Task CheckStatus();

    public ObservableRaceCollection Races { get; }

    public BindingList<TransponderAssignment> AssignedTransponders { get; }

    public Competition Competition
    {
      get => _competition;
      protected set {
        // SetProperty returns false when the value is unchanged, and then no Distance notification
        // is raised.
        if (!SetProperty(ref _competition, value)) {
          return;
        }
        // Distance is computed from the competition, so listeners are told that it changed too.
        RaisePropertyChanged(nameof(Distance));
      }
    }

    public IPulseRouter PulseRouter { get; private set; }

    /// <summary>
    /// Null when no competition is set.
    /// </summary>
    public Distance Distance => _competition?.Distance;

    public FenraTor.Port.Abstract.IApplicationClock AppInterface { get; private set; }

    public event EventHandler<ProcessedPulseEventArgs> PulseProcessed;

    public void RaisePulseProcessed(RawPulse pulse, IRace race, RaceLap lap)
    {
      PulseProcessed?.Invoke(this, new ProcessedPulseEventArgs(pulse, race, lap));
    }

    /// <summary>
    /// Releases any earlier wiring first, so calling this twice leaves one set of handlers; with a
    /// null device the controller is left with no router events.
    /// </summary>
    protected void SubscribeClockEvents(ITimingDevice timingDevice)
    {
      UnsubscribeClockEvents();
      if (timingDevice == null) {
        return;
      }
      if (timingDevice is IRunningTimeTimingDevice runningTimeTimingDevice) {
        runningTimeTimingDevice.RunningTimeUpdate += OnRunningTimeUpdate;
      }
      // The database context is disposed when this method returns; it is only handed to
      // CreatePulseRouter while the router is built.
      using var context = AppContext.GetDbContext();
      PulseRouter = BasePulseRouter.CreatePulseRouter(timingDevice, this, context, SoundEffects);
      PulseRouter.OnPulse += PulseRouterOnOnPulse;
    }

    /// <summary>
    /// Removes the running-time handler from the device that AppContext holds at the time of the
    /// call, and disposes the current pulse router.
    /// </summary>
    protected void UnsubscribeClockEvents()
    {
      if (AppContext.TimingDevice != null) {
        if (AppContext.TimingDevice is IRunningTimeTimingDevice rt) {
          rt.RunningTimeUpdate -= OnRunningTimeUpdate;
        }
      }
      if (PulseRouter != null) {
        PulseRouter.OnPulse -= PulseRouterOnOnPulse;
        PulseRouter.Dispose();
      }
    }

    protected abstract void OnRunningTimeUpdate(object sender, RunningTimeUpdateEventArgs e);

    /// <summary>
    /// Declared async void so it can serve as an event handler; failures are logged here because no
    /// caller could observe them.
    /// </summary>
    protected virtual async void PulseRouterOnOnPulse(object sender, RawPulse pulse)
    {
      try {
        await ProcessPulseAsync(pulse);
      } catch (Exception ex) {
        FenraTorEventSource.Log.Error(ex.ToString());
      }
    }

    protected RaceSessionOperationBoundary OperationBoundary => _operationBoundary;

    /// <summary>
    /// Called only when the pulse carries no AdmissionGeneration; the base returns 0, and the value
    /// is passed on to CanProcessPulse.
    /// </summary>
    protected virtual long CapturePulseGeneration(RawPulse pulse)
    {
      return 0;
    }

    /// <summary>
    /// The base ignores the generation and rejects pulses only after Dispose.
    /// </summary>
    protected virtual bool CanProcessPulse(RawPulse pulse, long generation)
    {
      return !IsDisposed;
    }

    /// <summary>
    /// The lap is null for Start pulses, because no container is produced for them.
    /// </summary>
    protected virtual Task PersistPulseAsync(RawPulse pulse, RaceLap lap)
    {
      return Store.SaveRaceLap(pulse, lap);
    }

    protected Task ProcessPulseAsync(RawPulse pulse)
    {
      // A generation stamped on the pulse wins; for example, AdmissionGeneration 7 is used as is,
      // while null falls back to CapturePulseGeneration.
      var generation = pulse.AdmissionGeneration ?? CapturePulseGeneration(pulse);
      // CanProcessPulse runs inside the boundary callback rather than before RunAsync, so it sees
      // the state at the moment the work actually runs.
      return _operationBoundary.RunAsync(async () => {
        if (!CanProcessPulse(pulse, generation)) {
          return;
        }
        PulseContainer container = null;
        switch (pulse.Type) {
          case PulseTypes.Start:
            await ProcessStartPulse(pulse);
            break;
          case PulseTypes.Passing:
            container = await ProcessPassingPulse(pulse);
            break;
          case PulseTypes.Intermediate:
            container = ProcessIntermediatePulse(pulse);
            break;
          default:
            // An unknown pulse type throws before persistence; the exception reaches the caller,
            // which is PulseRouterOnOnPulse for router pulses and logs it.
            throw new ArgumentOutOfRangeException();
        }
        await PersistPulseAsync(pulse, container?.RaceLap);
      });
    }

    protected abstract PulseContainer ProcessIntermediatePulse(RawPulse pulse);

    protected abstract Task<PulseContainer> ProcessPassingPulse(RawPulse pulse);

    protected abstract Task ProcessStartPulse(RawPulse pulse);

    public abstract bool AssignStartPulse(RawPulse pulse, bool safeMode = false);

    public abstract void ResetRaces();

    private void AppContextOnPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      // A controller disposed earlier in this same notification must not subscribe again.
      if (IsDisposed) {
        return;
      }
      switch (e.PropertyName) {
        // A new timing device replaces the router and handlers through SubscribeClockEvents.
        case nameof(AppContext.TimingDevice):
          SubscribeClockEvents(AppContext.TimingDevice);
          break;
        case nameof(AppContext.ApplicationClock):
          AppInterface = AppContext.ApplicationClock;
          break;
      }
    }

    /// <summary>
    /// IsDisposed is set before teardown, so a repeat call, a pulse or a context event arriving
    /// during teardown sees the controller as disposed; an exception is logged as a warning and the
    /// remaining steps are skipped.
    /// </summary>
    public void Dispose()
    {
      if (IsDisposed) {
        return;
      }
      IsDisposed = true;
      try {
        AppContext.PropertyChanged -= AppContextOnPropertyChanged;
        UnsubscribeClockEvents();
        _statusTimer.Enabled = false;
        _statusTimer.Dispose();
        Disposing();
      } catch (Exception ex) {
        FenraTorEventSource.Log.Warning($"Exception during dispose of race controller\n{ex.Message}\n{ex.StackTrace}");
      }
    }

    /// <summary>
    /// Hook for subclasses; it runs last, after the handlers and the timer are released, and its
    /// exceptions are logged by Dispose.
    /// </summary>
    protected virtual void Disposing()
    {
    }
  }
}
