/*
 * Keeps the live race state of one competitor. The constructor loads the stored clock laps and the
 * final time. A controller then feeds it pulses: ProcessStartPulse sets the zero point and moves
 * to Racing, ProcessRunningTime ticks Time, and ProcessPassing records laps through AddLap until
 * the final lap finishes the race. Laps is the shared store from which Lap and LastPassing are
 * derived, and setters raise change notifications so bound views and the estimates follow.
 * Subclasses decide how a pulse becomes a passing time, and set the lap step and the total laps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using FenraTor.DAL;
using FenraTor.DAL.Entities;
using FenraTor.Port.Concrete.Protocols;
using FenraTor.RaceController.Controllers.Models;
using FenraTor.RaceController.Interfaces;
using FenraTor.RaceController.PulseRouters;
using Prism.Mvvm;

namespace FenraTor.RaceController.Models
{
    /// <summary>
    /// Race state of one skater or team from a clock result: start, passings (Laps, keyed by lap
    /// number), estimates and running time. Passage times are measured from StartTime.
    /// </summary>
    public abstract class BaseRace : BindableBase, IRace
    {
        /// <summary>
        /// Protected so subclasses can set the lap without going through the virtual Lap setter,
        /// raising the Lap notification themselves.
        /// </summary>
        protected decimal _lap;
        private decimal _startTime, _time, _lapTime, _speed, _lastPassing, _nextPassing, _raceEstimate;
        private decimal _intermediateLap, _intermediatePassing;
        private string _lastLoop;
        private bool _isManualTime, _fall;
        private Armbands _armband;
        /// <summary>
        /// A new race waits for its start pulse; the constructor moves it to Finished when the
        /// result already has a time.
        /// </summary>
        private RaceStates _state = RaceStates.Starting;

        protected BaseRace(ClockResultViewModel result, int lapPrecision)
        {
            Result = result ?? throw new ArgumentNullException(nameof(result));
            LapPrecision = lapPrecision;
            Distance = result.Distance;
            _armband = result.Armband;
            _lap = 1;
            // Keyed by lap number, so when the stored laps repeat a number, the later one wins; a
            // null list gives an empty race.
            foreach (var lap in result.ClockLaps ?? Enumerable.Empty<RaceLap>())
                Laps[lap.Number] = lap;
            // Latest passage among real laps (IsLap); DefaultIfEmpty makes it 0 with none, where
            // Max on an empty sequence would throw.
            _lastPassing = Laps.Values.Where(x => x.IsLap).Select(x => x.PassageTime).DefaultIfEmpty().Max();
            if (result.Time.HasValue)
            {
                _time = result.Time.Value;
                // The field is set directly, so a race loaded as finished raises no Finished
                // event.
                _state = RaceStates.Finished;
            }
        }

        public ClockResultViewModel Result { get; }

        public Dictionary<decimal, RaceLap> Laps { get; } = new();

        public int LapPrecision { get; }

        public int StartNumber => Result.StartNumber;
        public int CNR => Result.CNR;
        public int ResultId => Result.ResultId;
        public int ClockResultId => Result.ClockResultId;
        public int CompetitorId => Result.CompetitorId;
        public string CompetitorName => Result.CompetitorName;
        public string CompetitorShortName => Result.CompetitorShortName;
        public Country Country => Result.Country;
        public Distance Distance { get; }

        public virtual int FirstLapDistance => Distance.FullLapLength;

        public virtual decimal Lap
        {
            get => _lap;
            set => SetProperty(ref _lap, value);
        }

        public Armbands Armband { get => _armband; protected set => SetProperty(ref _armband, value); }
        public decimal StartTime { get => _startTime; protected set => SetProperty(ref _startTime, value); }
        public decimal Time { get => _time; protected set => SetProperty(ref _time, value); }
        public decimal LapTime { get => _lapTime; protected set => SetProperty(ref _lapTime, value); }
        public decimal Speed { get => _speed; protected set => SetProperty(ref _speed, value); }
        public decimal RaceEstimate { get => _raceEstimate; protected set => SetProperty(ref _raceEstimate, value); }
        public decimal IntermediateLap { get => _intermediateLap; protected set => SetProperty(ref _intermediateLap, value); }
        public decimal IntermediatePassing { get => _intermediatePassing; protected set => SetProperty(ref _intermediatePassing, value); }
        public string LastLoop { get => _lastLoop; protected set => SetProperty(ref _lastLoop, value); }
        public bool IsManualTime { get => _isManualTime; set => SetProperty(ref _isManualTime, value); }
        public bool Fall { get => _fall; set => SetProperty(ref _fall, value); }

        public RaceStates State
        {
            get => _state;
            protected set
            {
                // Finished is raised only on an actual change into Finished, so setting it twice
                // raises it once.
                if (SetProperty(ref _state, value) && value == RaceStates.Finished)
                    Finished?.Invoke(this, EventArgs.Empty);
            }
        }

        public decimal LastPassing
        {
            get => _lastPassing;
            protected set
            {
                // RelativeNextPassing and NextLapEstimate derive from this value and are refreshed
                // only when it really changes.
                if (SetProperty(ref _lastPassing, value))
                    RaiseEstimatesChanged();
            }
        }

        public decimal NextPassing
        {
            get => _nextPassing;
            protected set
            {
                if (SetProperty(ref _nextPassing, value))
                    RaiseEstimatesChanged();
            }
        }

        /// <summary>
        /// The expected next passing on the device clock (start time plus next passing), so races of
        /// different pairs compare in one order.
        /// </summary>
        public decimal RelativeNextPassing => StartTime + NextPassing;

        /// <summary>
        /// Expected duration of the lap under way; 0 until a passing gives an estimate.
        /// </summary>
        public decimal NextLapEstimate => NextPassing > LastPassing ? NextPassing - LastPassing : 0;

        protected virtual int TotalLaps => Distance.Laps;

        public virtual decimal LapStep => 1m;

        /// <summary>
        /// With 10 laps and step 1, lap 10 is final; with half steps, lap 9.5 is not.
        /// </summary>
        public virtual bool IsFinalLap => Lap >= TotalLaps;

        public event EventHandler Started;
        public event EventHandler Passage;
        public event EventHandler Finished;
        public event EventHandler Resetting;

        protected void RaisePassage() => Passage?.Invoke(this, EventArgs.Empty);

        private void RaiseEstimatesChanged()
        {
            RaisePropertyChanged(nameof(RelativeNextPassing));
            RaisePropertyChanged(nameof(NextLapEstimate));
        }

        /// <summary>
        /// Estimate of the first lap's duration for a first-lap distance; 0 gives no estimate.
        /// </summary>
        protected virtual int GetFirstLapEstimate(int distance) => 0;

        public virtual void ProcessStartPulse(RawPulse pulse)
        {
            // The device time of the start becomes the zero point of every later passage time.
            StartTime = pulse.RawTime;
            Time = 0;
            NextPassing = GetFirstLapEstimate(FirstLapDistance);
            State = RaceStates.Racing;
            // Raised by hand because StartTime's setter does not refresh it, and NextPassing's
            // setter refreshes only when its value changes.
            RaisePropertyChanged(nameof(RelativeNextPassing));
            Started?.Invoke(this, EventArgs.Empty);
        }

        public virtual void ProcessRunningTime(RunningTimeUpdateEventArgs update)
        {
            // A paused, starting or finished race keeps its time.
            if (State != RaceStates.Racing)
                return;
            // Device time 130.5 with StartTime 100.2 gives 30.3, then passed through DbSafeDecimal
            // at the lap precision.
            Time = (update.Time - StartTime).DbSafeDecimal(LapPrecision);
        }

        public virtual void Pause(bool activate)
        {
            // A starting or racing race can pause; resuming always returns to Racing, even when it
            // was paused before the start.
            if (activate && State is RaceStates.Racing or RaceStates.Starting)
                State = RaceStates.Pause;
            else if (!activate && State == RaceStates.Pause)
                State = RaceStates.Racing;
        }

        public virtual void Reset()
        {
            // Raised before anything is cleared, so handlers still see the old laps and state.
            Resetting?.Invoke(this, EventArgs.Empty);
            Laps.Clear();
            _lap = 1;
            RaisePropertyChanged(nameof(Lap));
            // The chained assignment runs each property setter, so each raises its change, and the
            // passing setters also refresh the estimates.
            StartTime = Time = LapTime = Speed = LastPassing = NextPassing = RaceEstimate = 0;
            IntermediateLap = IntermediatePassing = 0;
            LastLoop = null;
            State = RaceStates.Starting;
        }

        public abstract RaceLap ProcessIntermediatePulse(RawPulse pulse);

        public abstract RaceLap ProcessPassing(RawPulse pulse, bool ignoreStartTime);

        /// <summary>
        /// Records the passing of the current lap at the given race time (already measured from the
        /// start); null when the time is not after the previous passing.
        /// </summary>
        public virtual RaceLap ProcessPassing(RawPulse pulse, decimal time)
        {
            // Duplicate or out-of-order pulses are dropped: a passing at 45.2 after a last passing
            // of 45.2 returns null.
            if (State != RaceStates.Racing || time <= LastPassing)
                return null;
            // The lap is stored under the current number before the counter moves.
            var lap = AddLap(Lap, time, pulse.Loop);
            // On the final lap the passage becomes the race time and Finished is raised instead of
            // Passage; otherwise the counter advances by one step.
            if (IsFinalLap)
            {
                Time = time;
                State = RaceStates.Finished;
            }
            else
            {
                Lap += LapStep;
                RaisePassage();
            }
            return lap;
        }

        /// <summary>
        /// Stores a lap at the given passage time, its lap time measured from the previous stored lap.
        /// </summary>
        protected RaceLap AddLap(decimal number, decimal passageTime, string loop)
        {
            // Latest real lap numbered below this one, or 0 with none, so the first lap's time
            // equals its passage: lap 3 at 95.0 after lap 2 at 63.4 gives 31.6.
            var previous = Laps.Values.Where(x => x.IsLap && x.Number < number)
                .OrderByDescending(x => x.Number).Select(x => x.PassageTime).FirstOrDefault();
            var lap = new RaceLap
            {
                Number = number,
                ClockResultId = ClockResultId,
                PassageTime = passageTime.DbSafeDecimal(3),
                LapTime = (passageTime - previous).DbSafeDecimal(LapPrecision),
                Loop = loop,
                IsFinalLap = number >= TotalLaps,
            };
            // Replaces any stored lap with the same number, which lets manual edits overwrite.
            Laps[number] = lap;
            LapTime = lap.LapTime.GetValueOrDefault();
            // The maximum over all real laps, so rewriting an earlier lap does not pull
            // LastPassing back.
            LastPassing = Laps.Values.Where(x => x.IsLap).Max(x => x.PassageTime);
            IntermediateLap = number;
            IntermediatePassing = lap.PassageTime;
            LastLoop = loop;
            return lap;
        }

        public virtual void RemoveLap(decimal lap)
        {
            // An unknown lap number changes nothing.
            if (!Laps.Remove(lap))
                return;
            // Falls back to 0 when no real laps remain.
            LastPassing = Laps.Values.Where(x => x.IsLap).Select(x => x.PassageTime).DefaultIfEmpty().Max();
            // One step after the highest remaining lap; with none left it is one step.
            var next = Laps.Values.Where(x => x.IsLap).Select(x => x.Number).DefaultIfEmpty().Max() + LapStep;
            // Removing the final (or a later) lap of a finished race reopens it; Time is left as
            // it was.
            if (State == RaceStates.Finished && lap >= TotalLaps)
                State = RaceStates.Racing;
            // The counter only moves back. With laps 1–4 stored and Lap 5, removing lap 4 gives 4;
            // removing lap 2 gives 5 and Lap stays.
            if (next < Lap)
                Lap = next;
        }

        /// <summary>
        /// Works in any state; the value is a time from the start, and the stored lap's loop is
        /// kept. With Lap 3 and step 1, entering lap 5 sets Lap 6, while entering lap 2 leaves it;
        /// entering the last lap finishes the race at that time.
        /// </summary>
        public virtual void UpdateLapManual(decimal number, decimal value)
        {
            AddLap(number, value, Laps.TryGetValue(number, out var old) ? old.Loop : null);
            if (number >= TotalLaps)
            {
                Time = value;
                State = RaceStates.Finished;
            }
            else if (number >= Lap)
            {
                Lap = number + LapStep;
            }
        }
    }
}
