using System.Collections.Generic;
using System.Linq;
using FenraTor.DAL.Abstract;
using FenraTor.RaceController.Controllers.Models;
using FenraTor.RaceController.Interfaces;
using FenraTor.RaceController.PulseRouters;

namespace FenraTor.RaceController.Models
{
    /// <summary>
    /// One skater in a mass start: laps counted up to the format's total, Time is the latest passage
    /// (the live ranking compares it), sprint points summed from the laps.
    /// </summary>
    public class MassStartRace : BaseRace, IMassStartRace
    {
        private readonly int _totalLaps;
        private int? _rank;
        private int _sprintPoints;
        private bool _isLapped;
        private decimal _lappedLap;

        public MassStartRace(ClockResultViewModel result, int lapPrecision, int? capNumber, int totalLaps)
            : base(result, lapPrecision)
        {
            CapNumber = capNumber;
            _totalLaps = totalLaps;
            LoadLaps(Laps.Values.ToList());
        }

        public int? CapNumber { get; }
        public List<RaceLap> RaceLaps { get; private set; } = new();
        public int? Rank { get => _rank; set => SetProperty(ref _rank, value); }
        public int SprintPoints { get => _sprintPoints; private set => SetProperty(ref _sprintPoints, value); }
        public bool IsLapped { get => _isLapped; private set => SetProperty(ref _isLapped, value); }
        public decimal LappedLap { get => _lappedLap; private set => SetProperty(ref _lappedLap, value); }

        protected override int TotalLaps => _totalLaps;

        public override RaceLap ProcessIntermediatePulse(RawPulse pulse) => null;

        public override RaceLap ProcessPassing(RawPulse pulse, bool ignoreStartTime) =>
            ProcessPassing(pulse, pulse.RawTime - (ignoreStartTime ? 0 : StartTime));

        public override RaceLap ProcessPassing(RawPulse pulse, decimal time)
        {
            var lap = base.ProcessPassing(pulse, time);
            if (lap != null)
            {
                RaceLaps.RemoveAll(x => x.Number == lap.Number);
                RaceLaps.Add(lap);
                Time = time;
                // A finishing skater moves past the last lap, so the live rank counts him ahead of
                // skaters still on it.
                if (State == RaceStates.Finished)
                    Lap += LapStep;
            }
            return lap;
        }

        public override void RemoveLap(decimal lap)
        {
            base.RemoveLap(lap);
            RaceLaps.RemoveAll(x => x.Number == lap);
        }

        public override void UpdateLapManual(decimal number, decimal value)
        {
            base.UpdateLapManual(number, value);
            RaceLaps.RemoveAll(x => x.Number == number);
            RaceLaps.Add(Laps[number]);
            // A last lap entered by hand finishes the skater as a live one: past the last lap.
            if (number >= TotalLaps)
                Lap = number + LapStep;
        }

        public void CalculatePoints() => SprintPoints = RaceLaps.Sum(x => x.Points);

        public void SetLappedLap(decimal lap)
        {
            LappedLap = lap;
            IsLapped = true;
        }

        /// <summary>
        /// Takes the stored laps: the lap under way follows the highest counted lap (past the last
        /// lap for a finished skater), Time is its passage, and a skater who passed the last lap is
        /// finished.
        /// </summary>
        public void LoadLaps(List<RaceLap> laps)
        {
            RaceLaps = laps;
            Laps.Clear();
            foreach (var lap in laps)
                Laps[lap.Number] = lap;
            var last = laps.Where(x => x.IsLap).OrderByDescending(x => x.Number).FirstOrDefault();
            LastPassing = last?.PassageTime ?? 0;
            Time = last?.PassageTime ?? 0;
            _lap = last == null ? 1 : last.Number + 1;
            RaisePropertyChanged(nameof(Lap));
            if (last != null && last.Number >= _totalLaps)
                State = RaceStates.Finished;
            else if (State == RaceStates.Finished)
                State = RaceStates.Starting;
            CalculatePoints();
        }

        /// <summary>
        /// Rebuilds the skater after a restart was prepared or the clock reloaded: laps kept, the
        /// time continuing from the offset, racing only once the restart started; a skater with an
        /// operator status (eliminated, DQ...) stays out of the race.
        /// </summary>
        public void RestoreRestart(RaceLap[] laps, int restartLap, decimal offset, bool started, ResultStatus? operatorStatus)
        {
            LoadLaps(laps.ToList());
            if (LastPassing < offset && laps.All(x => x.Number < restartLap))
            {
                LastPassing = offset;
                Time = offset;
            }
            if (State == RaceStates.Finished)
                return;
            State = operatorStatus.HasValue ? RaceStates.Pause : started ? RaceStates.Racing : RaceStates.Starting;
        }

        public override void Reset()
        {
            base.Reset();
            RaceLaps.Clear();
            Rank = null;
            SprintPoints = 0;
            IsLapped = false;
            LappedLap = 0;
        }
    }
}
