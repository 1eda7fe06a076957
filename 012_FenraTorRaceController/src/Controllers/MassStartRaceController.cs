/*
 * Runs a mass start race in which all competitors share one start. The constructor loads the
 * selected competition, its lap count from the format policy and its transponder assignments. A
 * start pulse in the Starting state then fixes StartTime and moves RaceStates to Racing. Each
 * passing pulse is matched to the competitor's racing entry and checked against the policy's loop
 * rules, then ranked, given sprint points and sent to the app interface. StartTime, RaceStates and
 * the lap counter Lap are shared by passing, running-time and status handling, and ResetRaces
 * returns everything to Starting so a new start pulse is accepted.
 */
namespace FenraTor.RaceController.Controllers
{
    using System;
    using System.Data.Entity;
    using System.Linq;
    using System.Threading.Tasks;
    using DAL.Entities;
    using FenraTor.Infrastructure.Annotations;
    using Infrastructure.Interfaces;
    using Interfaces;
    using FenraTor.RaceController.Models;
    using Port.Concrete.Protocols;
    using PulseRouters;
    using Services;
    using Support;
    using Port.Concrete.Protocols.Scg;

    public class MassStartRaceController : BaseRaceController, IMassStartRaceController
    {
        #region Properties

        private RaceStates _raceStates;
        /// <summary>
        /// Drives every handler: start pulses count only in Starting, passings and running time
        /// only in Racing, and AssignStartPulse only in Finished.
        /// </summary>
        public RaceStates RaceStates
        {
            get => _raceStates;
            private set => SetProperty(ref _raceStates, value);
        }
        private decimal? _startTime;
        public decimal? StartTime
        {
            get => _startTime;
            private set => SetProperty(ref _startTime, value);
        }
        private int _lap;
        /// <summary>
        /// Lap counter shown to the displays as Distance; it begins at 1 and only advances as
        /// passings complete earlier laps.
        /// </summary>
        public int Lap
        {
            get => _lap;
            private set => SetProperty(ref _lap, value);
        }
        private int _lapCount;
        public int LapCount
        {
            get => _lapCount;
            set => SetProperty(ref _lapCount, value);
        }
        private decimal _raceTime;
        public decimal RaceTime
        {
            get => _raceTime;
            private set => SetProperty(ref _raceTime, value);
        }
        public void FinishRace()
        {
            RaceStates = RaceStates.Finished;
        }

        public void PauseRace()
        {
            // Pause becomes Racing, and every other state, Starting and Finished included, becomes
            // Pause.
            RaceStates = RaceStates == RaceStates.Pause ? RaceStates.Racing : RaceStates.Pause;
        }

        /// <summary>
        /// Supplies the lap count, loop inference and acceptance, and whether lapped detection and
        /// sprint points apply.
        /// </summary>
        private readonly IMassStartFormatPolicy _formatPolicy;
        private bool _autoPauseOnLapped;
        /// <summary>
        /// Sent unchanged in each running time message.
        /// </summary>
        public decimal Speed { get; set; }

        #endregion
        
        public MassStartRaceController([NotNull] IFenraTorContext appContext, [NotNull] ClockLapStore store, ISoundEffectService soundEffects, [NotNull] IMassStartFormatPolicy formatPolicy, [NotNull] RaceSessionOperationBoundary operationBoundary)
            : base(appContext, store, soundEffects, operationBoundary)
        {
            // The policy must be stored before LoadCompetition runs, because it reads TotalLaps
            // from it.
            _formatPolicy = formatPolicy ?? throw new ArgumentNullException(nameof(formatPolicy));
            _autoPauseOnLapped = formatPolicy.AutoPauseLapped;
            SubscribeClockEvents(AppContext.TimingDevice);
            LoadCompetition();
        }

        private void LoadCompetition()
        {
            if (IsDisposed)
            {
                return;
            }

            // The competition is re-read by id in a short-lived context, and the Include calls
            // load transponder and competitor eagerly so they stay usable after the context is
            // disposed.
            using (var context = AppContext.GetDbContext())
            {
                Competition = AppContext.SelectedCompetition == null ? null : context.Set<Competition>().Find(AppContext.SelectedCompetition.CompetitionId);
                if (Competition != null)
                {
                    LapCount = _formatPolicy.TotalLaps;
                    // Assignments are appended to whatever the list already holds; only a missing
                    // competition clears it.
                    AssignedTransponders.AddRange(context.Set<TransponderAssignment>()
                                                          .Include(x => x.Transponder)
                                                          .Include(x => x.Competitor)
                                                          .Where(x => x.CompetitionId == Competition.CompetitionId)
                                                          .ToList());
                }
                else
                {
                    AssignedTransponders.Clear();
                }
            }

            // Lap is reset to 1 whether or not a competition was found.
            Lap = 1;
        }

        protected override PulseContainer ProcessIntermediatePulse(RawPulse pulse)
        {
            // Intermediate pulses are ignored in a mass start.
            return null;
        }

        protected override async Task<PulseContainer> ProcessPassingPulse(RawPulse pulse)
        {
            // Drops passings that arrive before the start pulse, and also while paused or
            // finished.
            if (!StartTime.HasValue || RaceStates != RaceStates.Racing)
            {
                return null;
            }

            RaceLap raceLap = null;
            // Only a race still in Racing matches, so a skater whose race is in any other state
            // leaves race null and no lap is recorded.
            var race = Races.FirstOrDefault(x => x.CompetitorId == pulse.CompetitorId && x.State == RaceStates.Racing);
            var passageTime = GetPassageTime(pulse.RawTime);

            if (race is not null)
            {
                var plannedLap = (int)race.Lap;
                // A pulse without a loop gets the one the policy expects for the planned lap; a
                // pulse that already carries a loop keeps it.
                pulse.Loop ??= _formatPolicy.InferLoop(plannedLap);
                if (_formatPolicy.AcceptLoop(pulse.Loop, plannedLap))
                {
                    raceLap = race.ProcessPassing(pulse, passageTime);

                }
            }

            RaisePulseProcessed(pulse, race, raceLap);
            // Runs even when race is null or the loop was rejected; a lapped skater returns before
            // ranking and sending, so its passing is stored but never reaches the displays.
            if (_formatPolicy.DetectLappedParticipants && IsLapped(race as IMassStartRace))
            {
                return new PulseContainer(raceLap, race);
            }

            if (raceLap is null)
                return new PulseContainer(null, race);

            // Lap moves one past the highest completed lap below the final one. For example, with
            // Lap at 3 a lap-3 passing gives 3 < LapCount and 2 < 3, so Lap becomes 4, and later
            // lap-3 passings leave it unchanged.
            if (raceLap.Number < LapCount && Lap - 1 < (int)raceLap.Number)
            {
                Lap = (int)raceLap.Number + 1;
            }

            SetRankingAndPoints(race as IMassStartRace, raceLap);
            SendPassing(race, raceLap);

            // The controller finishes only when this passing completes the final lap and every
            // race has reached Finished.
            if (raceLap.Number == LapCount && Races.All(x => x.State == RaceStates.Finished))
            {
                RaceStates = RaceStates.Finished;
            }

            return new PulseContainer(raceLap, race);
        }

        /// <summary>
        /// A device that reports run time already gives times from the start; otherwise StartTime
        /// is subtracted, so raw 130.2 with start 100.5 gives 29.7.
        /// </summary>
        protected virtual decimal GetPassageTime(decimal rawTime) => AppContext.TimingDevice?.IsRunTime == true ? rawTime : rawTime - StartTime.GetValueOrDefault();

        /// <summary>
        /// Sets all four shared values at once for derived types.
        /// </summary>
        protected void RestoreControllerState(decimal? start, RaceStates state, int lap, decimal time)
        {
            StartTime = start;
            RaceStates = state;
            Lap = lap;
            RaceTime = time;
        }

        private bool IsLapped(IMassStartRace race)
        {
            if (race is null)
                return false;

            // Lapped means another skater is at least one lap further than this one at his own
            // crossing, e.g. laps 5 and 4: that skater has already passed him.
            if (Races.Any(x => x.Lap - race.Lap >= 1))
            {
                // Records the lap at which the skater was found lapped; this repeats on each of
                // his crossings while any race is a lap or more ahead.
                race.SetLappedLap(race.Lap);

                if (AutoPauseOnLapped)
                {
                    // With auto pause on, the lapped skater's race is paused.
                    race.Pause(true);
                }

                return true;
            }

            return false;
        }

        private void SetRankingAndPoints(IMassStartRace race, RaceLap lap)
        {
            if (race is null)
                return;

            // Live rank counts the skaters who passed this lap (or are further, a finisher past the
            // last lap) with a lower time, plus one; an exact time tie shares the rank.
            race.Rank = Races.Count(x => x.Lap >= race.Lap && x.Time < race.Time) + 1;
            // Racing skaters on an earlier lap have not reached this crossing yet, so their live
            // rank is cleared; with this race on lap 5, every racing skater on lap 4 gets a null
            // rank.
            var racesBehind = Races.Cast<IMassStartRace>().AsParallel().Where(x => x.Lap < race.Lap && x.State == RaceStates.Racing);
            racesBehind.ForAll(x => x.Rank = null);

            if (_formatPolicy.CalculateSprintPoints)
            {
                // Sprint points are found by this lap's number and the live rank just set; with no
                // matching entry, the lap's points and totals stay unchanged.
                var sprint = Distance.SprintPoints().FirstOrDefault(x => x.Lap == lap.Number && x.Rank == race.Rank);
                if (sprint is not null)
                {
                    lap.Points = sprint.Points;
                    race.CalculatePoints();
                }
            }

            if (race.State == RaceStates.Finished)
            {
                // Once this skater finishes, all finishers are re-ranked by sprint points, then by
                // laps, then by lower time.
                var resultByPoints = Races.Cast<IMassStartRace>()
                                          .Where(x => x.State == RaceStates.Finished)
                                          .OrderByDescending(x => x.SprintPoints)
                                          .ThenByDescending(x => x.Lap)
                                          .ThenBy(x => x.Time);

                // Ties share a rank only when points, laps and time are all equal, and the next
                // distinct result takes the following number. For example, points 10, 10, 5 with
                // equal laps and times 100, 100, 101 give ranks 1, 1, 2.
                var rank = 1;
                IMassStartRace lastRace = null;
                foreach (var item in resultByPoints)
                {
                    if (lastRace is null)
                    {
                        item.Rank = rank;
                    }
                    else if (lastRace.SprintPoints == item.SprintPoints && lastRace.Lap == item.Lap && lastRace.Time == item.Time)
                    {
                        item.Rank = rank;
                    }
                    else
                    {
                        item.Rank = ++rank;
                    }
                    lastRace = item;
                }

            }
        }

        private void SendPassing(IRace race, RaceLap lap)
        {
            // Nothing is sent without an app interface or a recorded lap.
            if (AppInterface is null || lap is null)
                return;

            // Lane is sent empty and armband as 0; with no timing device the clock id is sent as
            // -1.
            AppInterface.Send(new PassageMessage()
            {
                CompetitionId = Competition.CompetitionId,
                CompetitionNumber = Competition.ScheduleNumber,
                ClockId = AppContext.TimingDevice?.ClockId ?? -1,
                Cnr = race.CNR,
                IsFinalLap = lap.IsFinalLap,
                Time = lap.PassageTime,
                Lane = string.Empty,
                Lap = lap.Number,
                LapTime = lap.LapTime.GetValueOrDefault(),
                Armband = 0,
                SprintPoints = lap.Points
            });
        }

        protected override async Task ProcessStartPulse(RawPulse pulse)
        {
            // Only the first start pulse counts, since it moves the state to Racing and repeats
            // are then ignored until a reset.
            if (RaceStates != RaceStates.Starting)
            {
                return;
            }

            StartTime = pulse.RawTime;
            RaceStates = RaceStates.Racing;

            foreach (var race in Races)
            {
                // Every race gets the same start pulse, so all skaters share one start time.
                race.ProcessStartPulse(pulse);
            }

            RaisePulseProcessed(pulse, null, null);
        }

        protected override void OnRunningTimeUpdate(object sender, RunningTimeUpdateEventArgs e)
        {
            if (RaceStates != RaceStates.Racing || !StartTime.HasValue)
            {
                return;
            }

            // RaceTime is updated and sent to the displays on each running-time tick.
            RaceTime = GetRunningTime(e.Time);
            SendRunningTime(ScgRunningTimeStatus.Running);
        }

        /// <summary>
        /// Elapsed time from the start pulse, so raw 160 with start 100.5 gives 59.5.
        /// </summary>
        protected virtual decimal GetRunningTime(decimal rawTime) => rawTime - StartTime.GetValueOrDefault();

        private void SendRunningTime(ScgRunningTimeStatus status)
        {
            if (Competition is null)
                return;

            // Lists every race's CNR as active and sends Lap as Distance; with no timing device
            // the clock id is 0.
            AppInterface?.Send(new RunningTimeMessage()
            {
                CompetitionId = Competition.CompetitionId,
                CompetitionNumber = Competition.ScheduleNumber,
                ClockId = AppContext.TimingDevice?.ClockId ?? 0,
                ActiveCompetitors = Races.Select(x => x.CNR).ToArray(),
                Speed = Speed,
                StartNumber = -1,
                Cnr = -1,
                Status = status,
                Time = RaceTime,
                LastPassage = 0,
                NextPassage = 0,
                Distance = Lap,
                Intermediate = 0,
                Armband = 0,
                LastLoop = string.Empty,

            });
        }

        public override bool AssignStartPulse(RawPulse pulse, bool safeMode = false)
        {
            // A start pulse assigned by hand is taken only after a finish and restarts every race
            // from its time; false means it was refused.
            if (RaceStates != RaceStates.Finished)
                return false;

            StartTime = pulse.RawTime;
            RaceStates = RaceStates.Racing;

            foreach (var race in Races)
            {
                race.ProcessStartPulse(pulse);
            }

            return true;
        }

        protected override async Task CheckStatus()
        {
            if (RaceStates == RaceStates.Racing)
                return;

            // Outside racing the displays get the finish status once finished, and start in every
            // other state.
            SendRunningTime(RaceStates == RaceStates.Finished ? ScgRunningTimeStatus.Finish : ScgRunningTimeStatus.Start);
        }

        public override void ResetRaces()
        {
            // Each race is reset, and the controller returns to Starting with no start time, zero
            // race time and lap 1, ready for the next start pulse.
            foreach (var race in Races)
            {
                race.Reset();
            }
            RaceStates = RaceStates.Starting;
            StartTime = null;
            RaceTime = 0;
            Lap = 1;
        }

        public void RecalculateSprintPoints()
        {
            // With sprint points off, every lap's points are zeroed and the totals recalculated.
            if (_formatPolicy.CalculateSprintPoints is false)
            {
                foreach (var race in Races.Cast<IMassStartRace>())
                {
                    foreach (var raceLap in race.RaceLaps)
                    {
                        raceLap.Points = 0;
                    }

                    race.CalculatePoints();
                }
                return;
            }

            // Sprint point entries are grouped by lap number, and each group is scored on its own.
            var sprintLaps = Distance.SprintPoints().GroupBy(x => x.Lap);
            foreach (var sprintLap in sprintLaps)
            {
                // Takes each race's first lap with that number, skipping races without one, and
                // orders them by passage time.
                var raceLaps = Races.Cast<IMassStartRace>()
                                    .Where(r => r.RaceLaps.Any(rl => rl?.Number == sprintLap.Key))
                                    .Select(r => r.RaceLaps.FirstOrDefault(x => x.Number == sprintLap.Key))
                                    .Where(x => x is not null)
                                    .OrderBy(x => x.PassageTime)
                                    .ToList();

                var rank = 1;
                var lastTime = -1m;
                // Points follow the order of passing through the rank entries, with 0 once the
                // ranks run out. For example, lap times 30.1, 30.4, 30.9, 31.2 with entries 5, 3,
                // 1 for ranks 1 to 3 give 5, 3, 1 and 0.
                foreach (var raceLap in raceLaps)
                {
                    if (lastTime <= raceLap.PassageTime)
                    {
                        raceLap.Points = sprintLap.FirstOrDefault(x => x.Rank == rank)?.Points ?? 0;
                        rank++;
                    }
                    else
                    {
                        raceLap.Points = sprintLap.FirstOrDefault(x => x.Rank == rank)?.Points ?? 0;
                    }

                    lastTime = raceLap.PassageTime;
                }
            }

            // Totals are recomputed only after every sprint lap has been rescored.
            foreach (var race in Races.Cast<IMassStartRace>())
            {
                race.CalculatePoints();
            }
        }

        /// <summary>
        /// Starts from the policy's AutoPauseLapped and can be changed while racing; IsLapped reads
        /// it on each lapped crossing.
        /// </summary>
        public bool AutoPauseOnLapped { get => _autoPauseOnLapped; set => SetProperty(ref _autoPauseOnLapped, value); }
    }
}
